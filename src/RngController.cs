/*
 * Makes random numbers reproducible for replays and savestates. UnityEngine.Random is seeded
 * through InitState, and its state is captured and restored as a value. System.Random is handled
 * by a Harmony prefix and postfix on its int constructor: when forcing is on, the prefix swaps the
 * seed for the next value of a linear congruential stream, and the postfix records each new
 * instance by weak reference. Snapshots read the private state fields of System.Random through
 * reflection and write them back on restore. The static hooks do nothing until
 * TryPatchSystemRandom succeeds and sets Instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace UltrakillTAS
{
    /// <summary>
    /// State of one System.Random at capture time; CaptureSystemRandoms reuses an unchanged
    /// snapshot instead of rebuilding it, so its contents must not be edited after creation.
    /// </summary>
    public sealed class SystemRandomSnapshot
    {
        /// <summary>
        /// Weak, so a snapshot does not keep the Random alive; restore skips instances that have
        /// been collected.
        /// </summary>
        public WeakReference Instance;
        /// <summary>
        /// Parallel to _stateFields by index; any int[] entry is a private copy.
        /// </summary>
        public object[] Values;
        public string[] FieldNames;
        public bool Valid;
    }

    public sealed class RngController
    {
        readonly Plugin _plugin;
        readonly GameBridge _bridge;
        Harmony _harmony;
        /// <summary>
        /// One weak reference per System.Random built through the patched constructor, capped at
        /// 512; dead entries are pruned in Register and CaptureSystemRandoms.
        /// </summary>
        readonly List<WeakReference> _randoms = new List<WeakReference>();
        readonly List<SystemRandomSnapshot> _pendingRestore = new List<SystemRandomSnapshot>();

        /// <summary>
        /// Both Seed and Apply reset the LCG state to CurrentSeed, so Randoms constructed after a
        /// re-seed receive the same seed sequence again.
        /// </summary>
        int _seedStream;
        bool _forceSystemSeeds;
        bool _patchedSystemRandom;

        public int CurrentSeed { get; private set; }
        public bool SystemRandomPatched { get { return _patchedSystemRandom; } }
        public int TrackedSystemRandoms { get { return _randoms.Count; } }
        public int SystemSeedStream { get { return _seedStream; } set { _seedStream = value; } }

        /// <summary>
        /// Static because the Harmony hooks are static; it is assigned only after a successful
        /// patch, so until then both hooks return early.
        /// </summary>
        static RngController Instance;
        /// <summary>
        /// Thread-static, so CreateUntracked on one thread does not suppress seeding or tracking on
        /// another.
        /// </summary>
        [ThreadStatic] static bool s_untracked;
        static string[] _stateNames;
        static System.Reflection.FieldInfo[] _stateFields;
        /// <summary>
        /// Set before the search runs, so a failed lookup is not retried and _stateFields stays
        /// null.
        /// </summary>
        static bool _stateResolved;

        public RngController(Plugin plugin, GameBridge bridge)
        {
            _plugin = plugin;
            _bridge = bridge;
        }

        public void Initialize(bool forceSystemSeeds)
        {
            _forceSystemSeeds = forceSystemSeeds;
            _seedStream = 0;
            CurrentSeed = 0;
            TryPatchSystemRandom();
        }

        public void TryPatchSystemRandom()
        {
            // Guards against applying the same Harmony patch twice.
            if (_patchedSystemRandom) return;
            try
            {
                _harmony = new Harmony("com.tas.ultrakill.rng");
                var ctor = AccessTools.Constructor(typeof(System.Random), new[] { typeof(int) });
                if (ctor == null)
                {
                    _plugin.LogWarning("System.Random(int) constructor was not found; System.Random determinism is unavailable.");
                    return;
                }

                var prefix = typeof(RngController).GetMethod("RandomSeedPrefix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var postfix = typeof(RngController).GetMethod("RandomCtorPostfix",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                // Leaves _patchedSystemRandom false, so a later call tries again.
                if (prefix == null || postfix == null) return;

                _harmony.Patch(ctor,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix));
                // Instance is published only after Patch returns, so the hooks stay inert if
                // patching throws.
                _patchedSystemRandom = true;
                Instance = this;
                _plugin.LogInfo("System.Random constructor patched for deterministic seeding and savestates.");
            }
            catch (Exception e)
            {
                _plugin.LogWarning("Could not patch System.Random: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Construct a real System.Random that is not registered for explicit restore.
        /// </summary>
        public static System.Random CreateUntracked(int seed)
        {
            // Cleared in finally even if the constructor throws; while it is set, both hooks skip
            // this construction.
            s_untracked = true;
            try { return new System.Random(seed); }
            finally { s_untracked = false; }
        }

        /// <summary>
        /// __0 is Harmony's positional name for the constructor's first argument, the seed; writing
        /// to it replaces the caller's seed.
        /// </summary>
        static void RandomSeedPrefix(ref int __0)
        {
            var self = Instance;
            if (self == null || !self._forceSystemSeeds || s_untracked) return;
            __0 = self.NextSystemSeed();
        }

        static void RandomCtorPostfix(System.Random __instance)
        {
            var self = Instance;
            if (self == null || __instance == null || s_untracked) return;
            self.Register(__instance);
        }

        /// <summary>
        /// A single backward scan both drops collected entries and rejects a duplicate of the same
        /// object.
        /// </summary>
        void Register(System.Random random)
        {
            for (int i = _randoms.Count - 1; i >= 0; i--)
            {
                var target = _randoms[i].Target;
                if (target == null)
                {
                    _randoms.RemoveAt(i);
                    continue;
                }
                if (ReferenceEquals(target, random)) return;
            }
            // Instances beyond 512 are not tracked, so savestates do not cover them.
            if (_randoms.Count < 512) _randoms.Add(new WeakReference(random));
        }

        int NextSystemSeed()
        {
            // Example: with a stream of 0 the next seed is 12345; later steps wrap around through
            // unchecked int overflow.
            _seedStream = unchecked(_seedStream * 1103515245 + 12345);
            return _seedStream;
        }

        /// <summary>
        /// Logs the seed; Apply performs the same reset silently from CurrentSeed.
        /// </summary>
        public void Seed(int seed)
        {
            CurrentSeed = seed;
            _seedStream = seed;
            UnityEngine.Random.InitState(seed);
            _plugin.LogInfo("RNG seeded with " + seed + " (UnityEngine.Random.InitState).");
        }

        /// <summary>Re-seed both RNG sources.</summary>
        public void Apply()
        {
            UnityEngine.Random.InitState(CurrentSeed);
            _seedStream = CurrentSeed;
        }

        public UnityEngine.Random.State CaptureUnityState()
        {
            // Random.State is a value type, so later draws do not change the returned copy.
            return UnityEngine.Random.state;
        }

        public void RestoreUnityState(UnityEngine.Random.State state)
        {
            UnityEngine.Random.state = state;
        }

        public List<SystemRandomSnapshot> CaptureSystemRandoms()
        {
            return CaptureSystemRandoms(null);
        }

        /// <summary>
        /// Walks _randoms from newest to oldest and matches each one against previous at the same
        /// list position. Unchanged then confirms that it is the same instance with equal state. If
        /// every entry matched and the counts agree, the previous list object itself is returned,
        /// so callers can detect "nothing changed" by reference.
        /// </summary>
        public List<SystemRandomSnapshot> CaptureSystemRandoms(List<SystemRandomSnapshot> previous)
        {
            var list = new List<SystemRandomSnapshot>(previous != null ? previous.Count : 4);
            bool sameSet = previous != null;
            for (int i = _randoms.Count - 1; i >= 0; i--)
            {
                var random = _randoms[i].Target as System.Random;
                // Removing while iterating backwards keeps the remaining indices valid.
                if (random == null) { _randoms.RemoveAt(i); continue; }

                int index = list.Count;
                var old = previous != null && index < previous.Count ? previous[index] : null;
                SystemRandomSnapshot snap;
                if (old != null && Unchanged(old, random))
                {
                    snap = old; // immutable: no allocation while the RNG stream is idle
                }
                else
                {
                    snap = CaptureOne(random);
                    sameSet = false;
                }
                // A null snapshot, which appears when the state fields are unresolved, is dropped,
                // so later positions shift.
                if (snap != null) list.Add(snap);
            }
            if (sameSet && list.Count == previous.Count) return previous;
            return list;
        }

        static bool Unchanged(SystemRandomSnapshot snapshot, System.Random random)
        {
            if (snapshot == null || !snapshot.Valid || snapshot.Instance == null ||
                !ReferenceEquals(snapshot.Instance.Target, random)) return false;
            ResolveStateFields();
            // A length mismatch means the snapshot does not line up with the resolved fields, so
            // it counts as changed.
            if (_stateFields == null || snapshot.Values == null || snapshot.Values.Length != _stateFields.Length) return false;
            for (int i = 0; i < _stateFields.Length; i++)
            {
                object now = _stateFields[i].GetValue(random);
                object then = snapshot.Values[i];
                var a = now as int[];
                var b = then as int[];
                // Arrays are compared element by element; other values use Equals, which compares
                // boxed ints by value.
                if (a != null || b != null)
                {
                    if (a == null || b == null || a.Length != b.Length) return false;
                    for (int j = 0; j < a.Length; j++)
                        if (a[j] != b[j]) return false;
                }
                else if (!Equals(now, then))
                {
                    return false;
                }
            }
            return true;
        }

        static void ResolveStateFields()
        {
            if (_stateResolved) return;
            _stateResolved = true;
            var type = typeof(System.Random);
            // The name sets are tried in order, and the first set whose three fields all exist on
            // System.Random wins.
            string[][] candidates =
            {
                new[] { "_seedArray", "_inext", "_inextp" },
                new[] { "SeedArray", "inext", "inextp" }
            };
            foreach (var candidate in candidates)
            {
                var fields = new System.Reflection.FieldInfo[candidate.Length];
                bool ok = true;
                // Stops at the first missing field, leaving the set rejected.
                for (int i = 0; i < candidate.Length && ok; i++)
                {
                    fields[i] = type.GetField(candidate[i],
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Instance);
                    ok = fields[i] != null;
                }
                if (!ok) continue;
                _stateNames = candidate;
                _stateFields = fields;
                return;
            }
        }

        static SystemRandomSnapshot CaptureOne(System.Random random)
        {
            ResolveStateFields();
            // Returns null when neither name set matched.
            if (_stateFields == null) return null;

            // The seed array is cloned (value copy); the Random instance itself
            // is recorded by weak reference and is assumed to keep the same managed object.
            var values = new object[_stateFields.Length];
            for (int i = 0; i < _stateFields.Length; i++)
            {
                var v = _stateFields[i].GetValue(random);
                var arr = v as int[];
                // The live seed array changes on every draw, so it is cloned to freeze the state.
                values[i] = arr != null ? (object)(int[])arr.Clone() : v;
            }
            return new SystemRandomSnapshot
            {
                Instance = new WeakReference(random),
                FieldNames = _stateNames,
                Values = values,
                Valid = true
            };
        }

        /// <summary>Restore tracked System.Random instances. Returns how many were restored.</summary>
        public int RestoreSystemRandoms(List<SystemRandomSnapshot> snapshots)
        {
            // The count includes snapshots whose instance already matched and needed no write.
            if (snapshots == null) return 0;
            int restored = 0;
            ResolveStateFields();
            if (_stateFields == null) return 0;
            for (int i = 0; i < snapshots.Count; i++)
            {
                var snap = snapshots[i];
                if (snap == null || !snap.Valid || snap.Instance == null) continue;
                var random = snap.Instance.Target as System.Random;
                if (random == null) continue;
                try
                {
                    // Skips the reflection writes when the live state already equals the snapshot.
                    if (Unchanged(snap, random)) { restored++; continue; }
                    for (int f = 0; f < _stateFields.Length && f < snap.Values.Length; f++)
                    {
                        var arr = snap.Values[f] as int[];
                        // Cloned again so the live Random never shares the snapshot's array, which
                        // keeps the snapshot usable for repeated restores.
                        _stateFields[f].SetValue(random, arr != null ? (object)(int[])arr.Clone() : snap.Values[f]);
                    }
                    restored++;
                }
                catch (Exception e)
                {
                    // A failure on one instance is logged, and the remaining snapshots are still
                    // processed.
                    _plugin.LogWarning("Failed to restore a System.Random instance: " + e.Message);
                }
            }
            return restored;
        }

        public string Describe()
        {
            // The tracked count includes instances that have been collected but not yet pruned.
            return "Unity RNG: seeded " + CurrentSeed +
                   ", state captured per savestate\n" +
                   "System.Random: " + (_patchedSystemRandom ? "patched" : "not patched") +
                   ", tracked instances: " + _randoms.Count;
        }
    }
}
