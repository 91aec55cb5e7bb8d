using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace UltrakillTAS
{
    // The game's HitStop/TrueStop calls start a short pause that the game later ends with
    // ContinueTime. While the TAS drives timing, the game's own ContinueTime calls are suppressed
    // and each started stop is tracked as a virtual timer instead. Each game step counts the
    // timers down by the step's seconds; a timer that runs out replays ContinueTime itself.
    // Snapshots capture and restore the stop timer, the audio pitch and the parry flash.
    public static class TimeControllerHitstopPatch
    {
        public sealed class VirtualStop
        {
            public global::TimeController Owner;
            public float Length;      // length the stop was started with
            public bool TrueStop;
            public double Remaining;  // seconds left until ContinueTime is replayed
            public bool Fresh;        // started by the last game step
        }

        private const double EndEpsilon = 1e-6;
        private static readonly List<VirtualStop> Stops = new List<VirtualStop>();
        private static Harmony _harmony;
        private static Plugin _plugin;
        private static TimeController _clock;
        private static AccessTools.FieldRef<global::TimeController, float> _currentStop;
        private static AccessTools.FieldRef<global::TimeController, GameObject> _parryFlash;
        private static AccessTools.FieldRef<global::TimeController, AudioMixer[]> _audmix;
        private static MethodInfo _continueTime;
        private static bool _failureLogged;
        private static bool _virtualContinue;
        private static double _flashHideAt = double.NaN;
        private static global::TimeController _flashOwner;

        public static bool Installed { get; private set; }

        public static void Install(Plugin plugin, TimeController clock)
        {
            _plugin = plugin;
            _clock = clock;
            // Plugin and clock are rebound on every call, even when the patches are already
            // applied.
            if (Installed) return;

            try
            {
                Type t = typeof(global::TimeController);
                _currentStop = AccessTools.FieldRefAccess<global::TimeController, float>("currentStop");
                _parryFlash = AccessTools.FieldRefAccess<global::TimeController, GameObject>("parryFlash");
                _audmix = AccessTools.FieldRefAccess<global::TimeController, AudioMixer[]>("audmix");
                _continueTime = AccessTools.Method(t, "ContinueTime", new[] { typeof(float), typeof(bool) });
                MethodInfo hit = AccessTools.Method(t, "HitStop", new[] { typeof(float) });
                MethodInfo truestop = AccessTools.Method(t, "TrueStop", new[] { typeof(float) });
                MethodInfo flash = AccessTools.Method(t, "ParryFlash", Type.EmptyTypes);
                // ParryFlash is optional. Without it, flash timing is not tracked, but stops still
                // work.
                if (_continueTime == null || hit == null || truestop == null)
                {
                    plugin.LogWarning("Hitstop patch skipped: TimeController.HitStop/TrueStop/ContinueTime not found.");
                    return;
                }

                _harmony = new Harmony("com.tas.ultrakill.hitstop");
                BindingFlags s = BindingFlags.NonPublic | BindingFlags.Static;
                HarmonyMethod pre = new HarmonyMethod(typeof(TimeControllerHitstopPatch).GetMethod("StopPrefix", s));
                _harmony.Patch(hit, prefix: pre, postfix: new HarmonyMethod(typeof(TimeControllerHitstopPatch).GetMethod("HitStopPostfix", s)));
                _harmony.Patch(truestop, prefix: pre, postfix: new HarmonyMethod(typeof(TimeControllerHitstopPatch).GetMethod("TrueStopPostfix", s)));
                _harmony.Patch(_continueTime, prefix: new HarmonyMethod(typeof(TimeControllerHitstopPatch).GetMethod("ContinueTimePrefix", s)));
                if (flash != null)
                    _harmony.Patch(flash, postfix: new HarmonyMethod(typeof(TimeControllerHitstopPatch).GetMethod("ParryFlashPostfix", s)));
                Installed = true;
                plugin.LogInfo("Hitstop patch installed: game stops count down per TAS tick.");
            }
            catch (Exception e)
            {
                plugin.LogWarning("Hitstop patch failed: " + e.Message);
            }
        }

        private static bool TasDriven { get { return _clock != null && _clock.Active; } }

        // ---- game-side patches ------------------------------------------------------

        private static void StopPrefix(global::TimeController __instance, out float __state)
        {
            // NaN means the timer was not read, and BeginStop then registers nothing.
            __state = float.NaN;
            if (!TasDriven || __instance == null) return;
            try { __state = _currentStop(__instance); }
            catch (Exception e) { LogFailure("Hitstop timer not registered: " + e.Message); }
        }

        private static void HitStopPostfix(global::TimeController __instance, float length, float __state)
        {
            BeginStop(__instance, length, false, __state);
        }

        private static void TrueStopPostfix(global::TimeController __instance, float length, float __state)
        {
            BeginStop(__instance, length, true, __state);
        }

        // Our own replayed ContinueTime always proceeds. While the TAS drives timing, the game's
        // own ContinueTime calls are suppressed; otherwise every tracked stop of this owner and
        // length is dropped and the call proceeds.
        private static bool ContinueTimePrefix(global::TimeController __instance, float length)
        {
            // This must be checked before TasDriven, or our own replay would be suppressed too.
            if (_virtualContinue) return true;
            if (TasDriven) return false;
            for (int i = Stops.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Stops[i].Owner, __instance) && Stops[i].Length == length) Stops.RemoveAt(i);
            return true;
        }

        // Records when the game's pending HideFlash is expected to run, so a snapshot can keep it.
        private static void ParryFlashPostfix(global::TimeController __instance)
        {
            if (__instance == null || !__instance.parryFlashEnabled) return;
            _flashOwner = __instance;
            _flashHideAt = UnityEngine.Time.timeAsDouble + 0.1;
        }

        private static void BeginStop(global::TimeController owner, float length, bool trueStop, float before)
        {
            if (!TasDriven || owner == null || float.IsNaN(before)) return;
            try
            {
                float after = _currentStop(owner);
                // Only a call that actually raised the game's timer to this length gets a virtual
                // timer. With 0.25 s already running, HitStop(0.1) leaves currentStop at 0.25 and
                // nothing is tracked.
                if (!(length > before && after == length)) return;
                Stops.Add(new VirtualStop { Owner = owner, Length = length, TrueStop = trueStop, Remaining = length, Fresh = true });
            }
            catch (Exception e) { LogFailure("Hitstop timer not registered: " + e.Message); }
        }

        // ---- virtual timer, run between game steps ----------------------------------

        public static bool Holding
        {
            get
            {
                for (int i = 0; i < Stops.Count; i++)
                {
                    VirtualStop s = Stops[i];
                    if (s.Owner == null) continue;
                    // A stop holds while the game's timer is running and not longer than this stop.
                    var cs = _currentStop(s.Owner);
                    // A stop shorter than the running timer does not count as holding. The longer
                    // stop keeps the game paused.
                    if (cs > 0 && s.Length >= cs) return true;
                }
                return false;
            }
        }

        public static bool HasStops { get { return Stops.Count > 0; } }

        // Advances the stops if this frame was a hitstop tick, then clears every Fresh mark.
        public static void EndFrame(bool hitstopTick, double seconds)
        {
            if (Stops.Count == 0) return;
            if (hitstopTick) AdvanceTick(seconds);
            // Fresh marks are cleared even on non-hitstop frames, so a stop waits at most one
            // frame before counting.
            for (int i = 0; i < Stops.Count; i++) Stops[i].Fresh = false;
        }

        // One SIMULATED game step advances stops by that step's defined real seconds.
        public static void AdvanceTick(double seconds)
        {
            // NaN, zero or negative seconds change nothing, and Fresh marks stay set.
            if (Stops.Count == 0 || double.IsNaN(seconds) || seconds <= 0) return;
            int i = 0;
            while (i < Stops.Count)
            {
                VirtualStop s = Stops[i];
                // A destroyed or inactive owner is dropped silently and never receives
                // ContinueTime.
                if (s.Owner == null || !s.Owner.gameObject.activeInHierarchy) { Stops.RemoveAt(i); continue; } // owner gone or inactive; no ContinueTime
                // A stop started during this step is not counted down by that same step. Its first
                // decrement comes on the next hitstop tick.
                if (s.Fresh) { i++; continue; }
                s.Remaining -= seconds;
                // The epsilon absorbs rounding. A 0.1 s stop minus six steps of 1/60 s may land a
                // hair above zero, and it still ends on the sixth step. The stop is removed before
                // ContinueTime is replayed, and `i` is not advanced, so the next stop moves into
                // this slot. Stops therefore end in list order.
                if (s.Remaining <= EndEpsilon) { Stops.RemoveAt(i); Continue(s); }
                else i++;
            }
        }

        // Clears every Fresh mark, then advances the stops by the given unscaled delta.
        public static void AdvanceRealtime(float unscaledDelta)
        {
            if (Stops.Count == 0) return;
            for (int i = 0; i < Stops.Count; i++) Stops[i].Fresh = false;
            // A non-positive delta becomes 0, which AdvanceTick ignores. The Fresh marks are still
            // cleared.
            AdvanceTick(unscaledDelta > 0 ? unscaledDelta : 0.0);
        }

        private static void Continue(VirtualStop stop)
        {
            _virtualContinue = true; // lets ContinueTimePrefix pass our own call
            try { _continueTime.Invoke(stop.Owner, new object[] { stop.Length, stop.TrueStop }); }
            catch (Exception e) { LogFailure("Hitstop end failed: " + e.Message); }
            finally { _virtualContinue = false; }
        }

        // ---- snapshot (capture/restore the timer state) ---

        /// <summary>Captured timer state: the game's currentStop, every virtual stop's remaining
        /// time, the audio pitch and the parry flash.</summary>
        public sealed class Snapshot
        {
            public float CurrentStop;
            public List<VirtualStop> Stops = new List<VirtualStop>();
            public bool HasPitch;
            public float Pitch;          // controller's allPitch
            public bool HasFlash;
            public bool FlashActive;
            public double FlashRemaining; // seconds until the game's own HideFlash
            public bool Holding;          // was a stop holding at the snapshot
        }

        /// <summary>
        /// A failing singleton lookup is treated the same as no controller.
        /// </summary>
        private static global::TimeController Game { get { try { return MonoSingleton<global::TimeController>.Instance; } catch { return null; } } }

        public static Snapshot Capture()
        {
            var tc = Game;
            if (!Installed || tc == null) return null;
            Snapshot snap = new Snapshot();
            try
            {
                snap.CurrentStop = _currentStop(tc);
                snap.Holding = Holding;
                for (int i = 0; i < Stops.Count; i++)
                {
                    VirtualStop s = Stops[i];
                    if (s.Owner == null) continue;
                    // The owner is left unset because Restore rebinds every stop to the controller
                    // current at that time. Stops with a null owner are not saved.
                    snap.Stops.Add(new VirtualStop { Length = s.Length, TrueStop = s.TrueStop, Remaining = s.Remaining, Fresh = s.Fresh });
                }
                AudioMixer[] mix = _audmix(tc);
                float pitch;
                if (mix != null && mix.Length > 0 && mix[0] != null && mix[0].GetFloat("allPitch", out pitch))
                {
                    snap.HasPitch = true;
                    snap.Pitch = pitch;
                }
                var flash = _parryFlash(tc);
                if (flash != null)
                {
                    snap.HasFlash = true;
                    snap.FlashActive = flash.activeSelf;
                    // The hide time is only known if the last ParryFlash came from this
                    // controller. Otherwise 0 is stored, and a restored flash would hide at once.
                    double remaining = (_flashOwner == tc && !double.IsNaN(_flashHideAt))
                        ? _flashHideAt - UnityEngine.Time.timeAsDouble : 0;
                    snap.FlashRemaining = remaining > 0 ? remaining : 0;
                }
            }
            catch (Exception e) { LogFailure("Hitstop capture incomplete: " + e.Message); }
            return snap;
        }

        /// <summary>A null or idle snapshot ends all current stops. A holding snapshot restores
        /// its stops as pending without ending the current ones.</summary>
        public static bool Restore(Snapshot snap)
        {
            // The old stops are copied before clearing so they can still be ended with
            // ContinueTime.
            List<VirtualStop> discarded = new List<VirtualStop>(Stops);
            Stops.Clear();
            global::TimeController tc = Game;
            if (tc == null || !Installed)
            {
                EndDiscarded(discarded);
                return false;
            }
            if (snap == null)
            {
                EndDiscarded(discarded);
                try { _currentStop(tc) = 0f; } catch { }
                return false;
            }
            // Pending stops are kept only when a stop was holding, the game timer was running and
            // at least one virtual stop was saved.
            bool keepPending = snap.Holding && snap.CurrentStop > 0f && snap.Stops.Count > 0;
            // The old stops are ended before currentStop is overwritten, so their ContinueTime
            // calls run against the pre-restore state.
            if (!keepPending) EndDiscarded(discarded);
            try
            {
                if (keepPending)
                {
                    _currentStop(tc) = snap.CurrentStop;
                    for (int i = 0; i < snap.Stops.Count; i++)
                    {
                        VirtualStop s = snap.Stops[i];
                        // Every restored stop belongs to the current controller, whatever owner it
                        // had when captured.
                        Stops.Add(new VirtualStop { Owner = tc, Length = s.Length, TrueStop = s.TrueStop, Remaining = s.Remaining, Fresh = s.Fresh });
                    }
                }
                else _currentStop(tc) = 0f;
                // Pitch is only restored when the controller is set to control pitch.
                if (snap.HasPitch && tc.controlPitch) tc.SetAllPitch(snap.Pitch);
                if (snap.HasFlash)
                {
                    var flash = _parryFlash(tc);
                    // Cancelling first prevents an earlier HideFlash from hiding the restored
                    // flash early.
                    tc.CancelInvoke("HideFlash"); // restored display timer supersedes the pending hide
                    _flashOwner = null; _flashHideAt = double.NaN;
                    if (flash != null) flash.SetActive(snap.FlashActive);
                    if (snap.FlashActive)
                    {
                        // The hide is re-armed with the captured remaining time, and the expected
                        // hide time is recorded again so a later capture can see it.
                        tc.Invoke("HideFlash", (float)snap.FlashRemaining);
                        _flashOwner = tc; _flashHideAt = UnityEngine.Time.timeAsDouble + snap.FlashRemaining;
                    }
                }
            }
            catch (Exception e) { LogFailure("Hitstop restore incomplete: " + e.Message); }
            // Returns true only when pending stops were restored and are counting down again.
            return keepPending;
        }

        private static void EndDiscarded(List<VirtualStop> discarded)
        {
            for (int i = 0; i < discarded.Count; i++)
            {
                VirtualStop s = discarded[i];
                if (s.Owner != null) Continue(s); // without this a discarded owner can never receive ContinueTime
            }
        }

        private static void LogFailure(string message)
        {
            // Only the first failure is logged, so a repeating error cannot flood the log.
            if (_failureLogged || _plugin == null) return;
            _failureLogged = true;
            _plugin.LogWarning(message);
        }
    }
}
