// Stand-in for the game's GameProgressSaver and PrefsManager (Assembly-CSharp): an in-memory save where only the revolver is owned, and in-memory preferences.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class GameProgressSaver
{
    // Gear keys: rev0-2/revalt, sho0-2/shoalt, nai0-2/naialt, rai0-2, rock0-2, arm1-3; 1 = owned.
    static readonly Dictionary<string, int> Gear = new Dictionary<string, int> { { "rev0", 1 } };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CheckGear(string gear)
    {
        return gear != null && Gear.TryGetValue(gear, out int owned) ? owned : 0;
    }

    // A new game start: a fresh save that owns only the revolver.
    internal static void NewSave()
    {
        Gear.Clear();
        Gear["rev0"] = 1;
    }
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    static readonly Dictionary<string, object> Prefs = new Dictionary<string, object> { { "difficulty", 2 } };

    // A new game start: the default preferences.
    internal static void DefaultPrefs()
    {
        Prefs.Clear();
        Prefs["difficulty"] = 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetInt(string key, int fallback = 0)
    {
        return Prefs.TryGetValue(key, out object value) && value is int i ? i : fallback;
    }

    public void SetInt(string key, int content) { Prefs[key] = content; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetBool(string key, bool fallback = false)
    {
        return Prefs.TryGetValue(key, out object value) && value is bool b ? b : fallback;
    }
}
