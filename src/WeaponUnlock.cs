/*
 * Makes weapons report as owned without writing save data, by using Harmony to patch the game's
 * gear check and its preference reads. Setting UnlockAll or OwnedOverride calls Refresh, which
 * tries to install the patches once either mode is on. The patches read both fields on every call,
 * so later changes apply without repatching. Game types that are not loaded yet just defer to the
 * next Refresh, while a missing gear-check method or an exception stops all later attempts. Also
 * holds helpers for loadout names and option letters, and the engine mode enum.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using Random = System.Random;

namespace UltrakillTAS
{
    public enum EngineMode { Idle, Starting, Playing, Paused, Recording, Standalone, StepFrameAdvance, StepTickAdvance }

    public static class WeaponUnlock
    {
        static bool _unlockAll;

        /// <summary>True while every weapon should report as unlocked.</summary>
        public static bool UnlockAll
        {
            get { return _unlockAll; }
            set { _unlockAll = value; Refresh(); }
        }

        /// <summary>
        /// The arm entries count as gear keys, but the gear-check patch passes them through
        /// unchanged.
        /// </summary>
        public static readonly string[] GearKeys =
        {
            "rev0","rev1","rev2","revalt",
            "sho0","sho1","sho2","shoalt",
            "nai0","nai1","nai2","naialt",
            "rai0","rai1","rai2",
            "rock0","rock1","rock2",
            "arm1","arm2","arm3"
        };

        public static readonly string[] LoadoutFields =
        {
            "revolver","altRevolver","shotgun","altShotgun","nailgun","altNailgun",
            "railcannon","rocketLauncher","arm"
        };

        /// <summary>
        /// Ordinal set built from GearKeys for fast lookups in the patch methods, which run on
        /// every gear check.
        /// </summary>
        static readonly HashSet<string> GearSet = new HashSet<string>(GearKeys, StringComparer.Ordinal);

        static HashSet<string> _ownedOverride; // null => no override
        static Harmony _harmony;
        static bool _patched;
        static bool _gaveUp;

        /// <summary>Optional set of owned weapons. This never writes GameProgressSaver gear fields.</summary>
        public static HashSet<string> OwnedOverride
        {
            get { return _ownedOverride; }
            set { _ownedOverride = value; Refresh(); }
        }

        public static bool Patched { get { return _patched; } }

        public static bool IsGearKey(string key) { return key != null && GearSet.Contains(key); }

        /// <summary>
        /// Matches case-insensitively and returns the spelling from LoadoutFields, so "Shotgun"
        /// yields "shotgun"; null, empty or unknown names return false with canonical null.
        /// </summary>
        public static bool TryNormalizeLoadoutField(string name, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < LoadoutFields.Length; i++)
                if (string.Equals(LoadoutFields[i], name, StringComparison.OrdinalIgnoreCase))
                { canonical = LoadoutFields[i]; return true; }
            return false;
        }

        /// <summary>
        /// Maps 2 to 'x', 1 to 'o' and every other value, including 0 and out-of-range numbers, to
        /// 'i'; TryOptionFromChar reverses this for the three letters.
        /// </summary>
        public static char OptionToChar(int option)
        {
            if (option == 2) return 'x';
            if (option == 1) return 'o';
            return 'i';
        }

        public static bool TryOptionFromChar(char c, out int option)
        {
            switch (char.ToLowerInvariant(c))
            {
                case 'i': option = 0; return true;
                case 'o': option = 1; return true;
                case 'x': option = 2; return true;
                default: option = 0; return false;
            }
        }

        // ----- harmony patches -----

        /// <summary>Finds a type by simple name in Assembly-CSharp (tolerant of missing types).</summary>
        public static Type FindGameType(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName)) return null;
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    // Only assemblies whose name starts with Assembly-CSharp are searched, in load
                    // order, and the first match wins.
                    if (!assemblies[a].GetName().Name.StartsWith("Assembly-CSharp", StringComparison.Ordinal)) continue;
                    // GetType with a bare name finds only types in the global namespace, so the
                    // loop below falls back to comparing Type.Name across all types.
                    Type t = assemblies[a].GetType(simpleName, false);
                    if (t != null) return t;
                    Type[] all;
                    try { all = assemblies[a].GetTypes(); }
                    catch (ReflectionTypeLoadException e) { all = e.Types; }
                    for (int i = 0; all != null && i < all.Length; i++)
                        if (all[i] != null && all[i].Name == simpleName) return all[i];
                }
            }
            catch { }
            return null;
        }

        public static void Refresh()
        {
            // Nothing to do once patched, after giving up, or while neither unlock mode is on.
            if (_patched || _gaveUp || (!UnlockAll && _ownedOverride == null)) return;
            TryPatch();
        }

        static void TryPatch()
        {
            Plugin log = Plugin.State;
            try
            {
                Type progress = FindGameType("GameProgressSaver");
                Type prefs = FindGameType("PrefsManager");
                if (progress == null || prefs == null) return; // types not loaded yet; retry on next Refresh

                // CheckGear must be static and take one string, and GetInt must be an instance
                // method taking a string and an int, to match the patch methods below.
                MethodInfo checkGear = progress.GetMethod("CheckGear",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                MethodInfo getInt = prefs.GetMethod("GetInt",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(int) }, null);

                if (checkGear == null)
                {
                    _gaveUp = true;
                    if (log != null) log.LogWarning("GameProgressSaver.CheckGear(string) not found; weapon unlock is unavailable.");
                    return;
                }

                _harmony = new Harmony("com.tas.ultrakill.weapons");
                _harmony.Patch(checkGear, prefix: new HarmonyMethod(typeof(WeaponUnlock).GetMethod("CheckGearPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                if (getInt != null)
                    _harmony.Patch(getInt, postfix: new HarmonyMethod(typeof(WeaponUnlock).GetMethod("GetIntPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                else if (log != null)
                    log.LogWarning("PrefsManager.GetInt(string, int) not found; disabled weapon preferences are not overridden.");

                _patched = true;
                if (log != null) log.LogInfo("Weapon ownership patches installed (in-memory only, save files untouched).");
            }
            catch (Exception e)
            {
                _gaveUp = true;
                if (log != null) log.LogWarning("Could not patch weapon ownership: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Gear checks report the owned override (or unlock-all). Arms keep their normal behavior.</summary>
        static bool CheckGearPrefix(string __0, ref int __result)
        {
            // Read on every call so changes take effect immediately.
            var o = _ownedOverride;
            // Returning true lets the original CheckGear run and set its own result.
            if (o == null && !UnlockAll) return true;
            if (__0 == null || !GearSet.Contains(__0)) return true; // not a gear key
            if (__0.StartsWith("arm", StringComparison.Ordinal)) return true; // arms untouched
            // With an override, only listed keys report 1; with UnlockAll alone, every non-arm
            // gear key reports 1. Returning false skips the original method.
            __result = (o != null ? o.Contains(__0) : true) ? 1 : 0;
            return false;
        }

        /// <summary>Disabled weapon variations in Player Prefs become usable. Enabled prefs are untouched.</summary>
        static void GetIntPostfix(string __0, ref int __result)
        {
            // Only a zero result is raised; any nonzero preference keeps its value.
            if (__result != 0 || __0 == null) return;
            var o = _ownedOverride;
            if (o == null && !UnlockAll) return;
            if (!__0.StartsWith("weapon.", StringComparison.Ordinal)) return; // only variation toggles
            if (o != null)
            {
                // The key after the prefix must be in the override set, so "weapon.rev1" becomes 1
                // only if "rev1" is owned.
                if (o.Contains(__0.Substring("weapon.".Length))) __result = 1; // only owned variations become enabled
            }
            else __result = 1;
        }
    }
}
