// Stand-in for the game's MonoSingleton<T> (Assembly-CSharp): one live instance per type, set on Awake, cleared on OnDestroy.
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    protected virtual void Awake() { Instance = (T)this; }

    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}
