// Stand-in for the game's SceneHelper (Assembly-CSharp): the current and pending scene names and the game's own scene loads.
using UnityEngine.SceneManagement;

public class SceneHelper
{
    public static string CurrentScene { get; private set; }
    public static string PendingScene { get; private set; }

    public static void LoadScene(string sceneName, bool noBlocker = false)
    {
        PendingScene = sceneName;
        SceneManager.LoadScene(sceneName);
    }

    public static void RestartScene()
    {
        if (!string.IsNullOrEmpty(CurrentScene)) LoadScene(CurrentScene);
    }

    // Called by GameScenes when the scene's objects are built.
    internal static void Loaded(string sceneName)
    {
        CurrentScene = sceneName;
        PendingScene = null;
    }
}
