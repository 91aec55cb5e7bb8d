/*
 * Diagnostic helpers for fist selection and the HUD. Write reads FistControl, PrefsManager and
 * HudController state by reflection through GameBridge, saves a text report under the BepInEx root
 * and returns its path. InstallTrace uses Harmony to prefix GameObject.SetActive(bool) and three
 * game methods. Matching deactivations and calls are then appended, with timestamps and stack
 * traces, to uktas_fist_trace.txt in the same folder. Write shares no state with the trace part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    public static class FistHudDump
    {
        /// <summary>
        /// Errors while gathering are caught and noted inside the report, so whatever was collected
        /// before the failure is still written. A failed write returns "write failed: " plus the
        /// message in place of a path.
        /// </summary>
        public static string Write(GameBridge bridge)
        {
            StringBuilder sb = new StringBuilder(4096);
            try
            {
                sb.AppendLine("Dump time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("Scene: " + SceneManager.GetActiveScene().name);

                object fc = bridge.FistControl;
                sb.AppendLine("== FistControl (" + (fc == null ? "NULL" : "found") + ")");
                if (fc != null)
                {
                    sb.AppendLine("currentVarNum: " + Show(bridge.GetMember(fc, "currentVarNum")));
                    sb.AppendLine("currentOrderNum: " + Show(bridge.GetMember(fc, "currentOrderNum")));
                    sb.AppendLine("spawnedArmNums: " + Show(bridge.GetMember(fc, "spawnedArmNums")));

                    // A value that is not an IEnumerable becomes null through as, which leaves the
                    // heading with no entries.
                    IEnumerable arms = bridge.GetMember(fc, "spawnedArms") as IEnumerable;
                    sb.AppendLine("spawnedArms:");
                    if (arms != null)
                    {
                        foreach (object arm in arms)
                        {
                            sb.AppendLine("  " + DescribeObject(arm));
                        }
                    }

                    sb.AppendLine("fistPanels:");
                    IEnumerable panels = bridge.GetMember(fc, "fistPanels") as IEnumerable;
                    if (panels != null)
                    {
                        // The index is each panel's position in enumeration order.
                        int idx = 0;
                        foreach (object panel in panels)
                        {
                            sb.AppendLine("  [" + idx + "] " + DescribeObject(panel));
                            idx++;
                        }
                    }

                    // The three variant fields of forcedLoadout.arm are printed in blue, red,
                    // green order, separated by slashes.
                    object forced = bridge.GetMember(fc, "forcedLoadout");
                    sb.AppendLine("forcedLoadout.arm: " + (forced == null
                        ? "NULL"
                        : Show(bridge.GetMember(bridge.GetMember(forced, "arm"), "blueVariant"))
                          + " / " + Show(bridge.GetMember(bridge.GetMember(forced, "arm"), "redVariant"))
                          + " / " + Show(bridge.GetMember(bridge.GetMember(forced, "arm"), "greenVariant"))));
                }

                sb.AppendLine("== PrefsManager");
                Type prefsType = bridge.FindType("PrefsManager");
                if (prefsType != null)
                {
                    // FindObjectsOfTypeAll also returns inactive objects, and only the first match
                    // is queried.
                    UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(prefsType);
                    object prefs = found != null && found.Length > 0 ? found[0] : null;
                    if (prefs != null)
                    {
                        // Looks up the GetBool overload that takes a string key and a bool, and
                        // calls it with false as the second argument.
                        MethodInfo getBool = prefsType.GetMethod("GetBool", new Type[] { typeof(string), typeof(bool) });
                        if (getBool != null)
                        {
                            sb.AppendLine("armIcons: " + getBool.Invoke(prefs, new object[] { "armIcons", false }));
                        }
                        else
                        {
                            sb.AppendLine("armIcons: GetBool not found");
                        }
                    }
                    else
                    {
                        sb.AppendLine("PrefsManager instance not found");
                    }
                }
                else
                {
                    sb.AppendLine("PrefsManager type not found");
                }

                sb.AppendLine("== HudController instances");
                Type hudType = bridge.FindType("HudController");
                if (hudType == null)
                {
                    sb.AppendLine("HudController type not found");
                }
                else
                {
                    // Every HudController found is listed, inactive ones included, with its arm
                    // and fist UI references.
                    UnityEngine.Object[] huds = Resources.FindObjectsOfTypeAll(hudType);
                    sb.AppendLine("count: " + (huds == null ? 0 : huds.Length));
                    foreach (UnityEngine.Object hud in huds)
                    {
                        sb.AppendLine("-- " + DescribeObject(hud));
                        sb.AppendLine("   altHud: " + Show(bridge.GetMember(hud, "altHud")));
                        sb.AppendLine("   armIcon: " + DescribeObject(bridge.GetMember(hud, "armIcon")));
                        sb.AppendLine("   fistFill: " + DescribeObject(bridge.GetMember(hud, "fistFill")));
                        sb.AppendLine("   fistBackground: " + DescribeObject(bridge.GetMember(hud, "fistBackground")));
                        IEnumerable icons = bridge.GetMember(hud, "fistIcons") as IEnumerable;
                        sb.AppendLine("   fistIcons:");
                        if (icons != null)
                        {
                            int i = 0;
                            foreach (object icon in icons)
                            {
                                sb.AppendLine("     [" + i + "] " + DescribeObject(icon));
                                i++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("DUMP FAILED: " + ex);
            }

            string path = null;
            try
            {
                // Each dump overwrites the previous one at the same path.
                path = Path.Combine(BepInEx.Paths.BepInExRootPath, "uktas_fist_hud_dump.txt");
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                path = "write failed: " + ex.Message;
            }
            return path;
        }
        /// <summary>
        /// The Harmony instance for all trace patches; once it is non-null, InstallTrace returns
        /// immediately, so repeated calls do nothing.
        /// </summary>
        private static Harmony _traceHarmony;
        // Every SetActive(false) matching one of the interesting names, with the
        // managed call stack at that moment.
        public static void InstallTrace()
        {
            try
            {
                if (_traceHarmony != null)
                {
                    return;
                }
                _traceHarmony = new Harmony("com.tas.ultrakill.fisttrace");
                // The prefix sees every SetActive(bool) call in the game, so SetActivePrefix
                // filters by name and caps how much it writes.
                MethodInfo target = typeof(GameObject).GetMethod(
                    "SetActive", new Type[] { typeof(bool) });
                MethodInfo prefix = typeof(FistHudDump).GetMethod(
                    "SetActivePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                _traceHarmony.Patch(target, prefix: new HarmonyMethod(prefix));
                PatchLogger("FistControl", "Start");
                PatchLogger("FistControl", "ResetFists");
                PatchLogger("HudController", "Start");
            }
            catch (Exception ex)
            {
                // Install errors overwrite the trace file with the exception text instead of
                // appending to it.
                string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "uktas_fist_trace.txt");
                File.WriteAllText(path, "install failed: " + ex);
            }
        }

        private static void PatchLogger(string typeName, string methodName)
        {
            try
            {
                // Instance methods of either visibility are searched. A missing type or method is
                // logged as "no method" and nothing is patched.
                Type t = AccessTools.TypeByName(typeName);
                MethodInfo m = t == null ? null : t.GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null)
                {
                    Append("no method " + typeName + "." + methodName);
                    return;
                }
                string logger = null;
                // Each supported type and method pair maps to its own static logger, which Harmony
                // runs as a parameterless prefix before the original body.
                if (typeName == "FistControl" && methodName == "Start") logger = "LogFistStart";
                else if (typeName == "FistControl" && methodName == "ResetFists") logger = "LogResetFists";
                else if (typeName == "HudController" && methodName == "Start") logger = "LogHudStart";
                MethodInfo receiver = typeof(FistHudDump).GetMethod(logger,
                    BindingFlags.Static | BindingFlags.NonPublic);
                _traceHarmony.Patch(m, prefix: new HarmonyMethod(receiver));
            }
            catch (Exception ex)
            {
                // Any Harmony or reflection error is logged, such as an ambiguous match when the
                // name has overloads, and the remaining patches still go ahead.
                Append("patch failed " + typeName + "." + methodName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each logger adds a millisecond timestamp so that call order can be compared with the
        /// SetActive entries.
        /// </summary>
        private static void LogFistStart()
        {
            Append("CALL FistControl.Start at " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        private static void LogResetFists()
        {
            Append("CALL FistControl.ResetFists at " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        private static void LogHudStart()
        {
            Append("CALL HudController.Start at " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// File errors are swallowed so that a trace write never throws inside a patched game
        /// method.
        /// </summary>
        private static void Append(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "uktas_fist_trace.txt"), text + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Counts logged SetActive(false) entries. After 80, the prefix stops writing anything,
        /// FistPanel activations included.
        /// </summary>
        private static int _traceHits;

        /// <summary>
        /// Harmony passes the GameObject and the requested state into this prefix through the
        /// parameter names __instance and value.
        /// </summary>
        private static void SetActivePrefix(GameObject __instance, bool value)
        {
            if (__instance == null || _traceHits >= 80)
            {
                return;
            }
            string name = __instance.name;
            // Activations are logged only for objects named exactly FistPanel, and they do not
            // count toward the cap.
            if (value)
            {
                if (name == "FistPanel")
                {
                    Append("SetActive(true) on FistPanel at " + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                return;
            }
            // Deactivations pass filters in order. Names ending in (Clone) or containing GreenArm
            // or _NewArm are ignored, and the rest must contain fist in any case or Arm in exact
            // case. For example, FistPanel and fistIcon are logged, but RedArm(Clone) and arm are
            // not.
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                return;
            }
            if (name.IndexOf("GreenArm", StringComparison.Ordinal) >= 0
                || name.IndexOf("_NewArm", StringComparison.Ordinal) >= 0)
            {
                return;
            }
            if (name.IndexOf("Fist", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Arm", StringComparison.Ordinal) < 0)
            {
                return;
            }
            // The counter goes up before writing, so a failed write still uses one of the 80
            // entries.
            _traceHits++;
            try
            {
                // StackTrace(1) leaves out this prefix's own frame.
                string log = "---- SetActive(false) on " + name + " at "
                    + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\n"
                    + new System.Diagnostics.StackTrace(1).ToString() + "\n";
                File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "uktas_fist_trace.txt"), log);
            }
            catch { }
        }

        /// <summary>
        /// Strings are not IEnumerable&lt;int&gt;, so they print unchanged.
        /// </summary>
        private static string Show(object value)
        {
            // A list of numbers, such as spawnedArmNums, prints as "0, 1".
            return value == null ? "NULL" : value is IEnumerable<int> numbers ? string.Join(", ", numbers) : value.ToString();
        }

        /// <summary>
        /// GameObjects and Components are shown as their full hierarchy path from the root plus
        /// both active flags; any other value prints as its type name and ToString. For example, an
        /// object Icon under Canvas/Hud gives Canvas/Hud/Icon  activeSelf=True
        /// activeInHierarchy=False, and the int 3 gives Int32 = 3.
        /// </summary>
        private static string DescribeObject(object value)
        {
            if (value == null)
            {
                return "NULL";
            }

            GameObject go = value as GameObject;
            if (go == null)
            {
                Component comp = value as Component;
                if (comp != null)
                {
                    go = comp.gameObject;
                }
            }
            if (go == null)
            {
                return value.GetType().Name + " = " + value;
            }

            string path = go.name;
            Transform parent = go.transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path + "  activeSelf=" + go.activeSelf + " activeInHierarchy=" + go.activeInHierarchy;
        }
    }
}
