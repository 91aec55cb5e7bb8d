/*
 * Part of the savestate manager. It keeps norefresh savestates keyed by a hash and tied to the
 * scene handle they were captured in. It restarts coroutines by resolving a parameterless iterator
 * method, by reflection, from a Coroutine field's name, and it gathers the live components a
 * savestate refers to. It also rebuilds Breakable and Glass objects: TrackRebuildable parks an
 * inactive copy of each intact one, CaptureRebuilds records whether each is alive and broken, and
 * RestoreRebuilds retires objects that differ and puts a fresh copy back in place. Rebuild records
 * are shared by reference between saved states and the live tracker, so a rebuild updates Current
 * for every state holding that record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        /// <summary>
        /// Counts every cached entry, including ones from other scenes that GetNorefresh refuses,
        /// until PruneNorefresh or ClearNorefresh removes them.
        /// </summary>
        public int NorefreshCount { get { return _norefresh.Count; } }
        private static int ActiveSceneHandle() { return SceneManager.GetActiveScene().handle; }

        public NorefreshEntry GetNorefresh(string hash)
        {
            NorefreshEntry entry;
            // A null or empty hash is never looked up and yields null, as does an unknown one.
            if (string.IsNullOrEmpty(hash) || !_norefresh.TryGetValue(hash, out entry))
                return null;
            // Scene filter here as well as in PruneNorefresh: an entry captured in
            // another scene is never handed back.
            return entry.SceneHandle == ActiveSceneHandle() ? entry : null;
        }

        public bool HasNorefresh(string hash) { return GetNorefresh(hash) != null; }

        public bool CaptureNorefresh(string hash, string label, int tick, float pitch,
            float yaw, TasButtons buttons, double time)
        {
            // An entry for this hash from another scene does not count as present, so a capture in
            // the current scene overwrites it; an entry in the active scene blocks the capture and
            // returns false.
            if (string.IsNullOrEmpty(hash) || HasNorefresh(hash)) return false;
            Savestate state = CaptureTransient("norefresh " + label);
            // No entry is stored when the transient capture returns null.
            if (state == null) return false;
            // The tick is stamped on the state itself as well as on the entry; a null label is
            // stored as an empty string.
            state.Tick = tick;
            _norefresh[hash] = new NorefreshEntry
            {
                Hash = hash, Label = label ?? string.Empty, Tick = tick,
                SceneHandle = ActiveSceneHandle(), State = state,
                Pitch = pitch, Yaw = yaw, Buttons = buttons, Time = time
            };
            return true;
        }

        public SaveResult RestoreNorefresh(NorefreshEntry entry)
        {
            // A null entry, which GetNorefresh returns for an unknown hash or a wrong scene, fails
            // with a message instead of throwing.
            if (entry == null || entry.State == null)
                return SaveResult.Fail("No norefresh state is cached.");
            return Restore(entry.State);
        }

        public void PruneNorefresh(IEnumerable<string> validHashes)
        {
            // validHashes must not be null, because the HashSet constructor throws on null; keys
            // compare ordinally, matching the _norefresh dictionary.
            var keep = new HashSet<string>(validHashes, StringComparer.Ordinal);
            int scene = ActiveSceneHandle();
            // Stale keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it makes the enumerator throw.
            var stale = new List<string>();
            foreach (var entry in _norefresh)
            {
                // Entries that are no longer valid or belong to another scene go.
                if (!keep.Contains(entry.Key) || entry.Value.SceneHandle != scene)
                    stale.Add(entry.Key);
            }
            for (int i = 0; i < stale.Count; i++) _norefresh.Remove(stale[i]);
        }

        public void ClearNorefresh() { _norefresh.Clear(); }

        /// <summary>
        /// Calling the resolved iterator method builds a fresh iterator, so the coroutine starts
        /// again from its beginning on the given behaviour. Returns null when an argument is
        /// missing, no parameterless IEnumerator method matches, or the call yields something that
        /// is not an IEnumerator.
        /// </summary>
        private static Coroutine StartCoroutineByName(MonoBehaviour behaviour, string methodName)
        {
            if (behaviour == null || string.IsNullOrEmpty(methodName)) return null;
            MethodInfo method = FindCoroutineMethod(behaviour.GetType(), methodName);
            if (method == null) return null;
            IEnumerator routine = method.Invoke(behaviour, null) as IEnumerator;
            return routine == null ? null : behaviour.StartCoroutine(routine);
        }

        // Coroutine fields are usually named after the iterator they hold, but
        // not exactly, so restore needs to resolve the actual iterator name.
        private static MethodInfo FindCoroutineMethod(Type type, string methodName)
        {
            if (type == null || string.IsNullOrEmpty(methodName)) return null;
            Dictionary<string, MethodInfo> cache = GetCoroutineMethods(type);
            MethodInfo exact;
            // The exact name is tried first, and the cache ignores case, so "Fade" also finds
            // "fade". Only then are the derived candidates tried in their listed order, and the
            // first hit wins.
            if (cache.TryGetValue(methodName, out exact)) return exact;
            string[] candidates = CoroutineMethodCandidates(methodName);
            for (int i = 0; i < candidates.Length; i++)
                if (cache.TryGetValue(candidates[i], out exact)) return exact;
            return null;
        }

        /// <summary>
        /// Builds, once per type, a case-insensitive map of the type's parameterless instance
        /// methods whose return type is IEnumerator or assignable to it. Methods whose names differ
        /// only in case collapse to whichever GetMethods returns first.
        /// </summary>
        private static Dictionary<string, MethodInfo> GetCoroutineMethods(Type type)
        {
            Dictionary<string, MethodInfo> methods;
            if (CoroutineMethodCache.TryGetValue(type, out methods)) return methods;
            methods = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                MethodInfo[] all = type.GetMethods(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic);
                for (int i = 0; i < all.Length; i++)
                {
                    MethodInfo method = all[i];
                    if (method.GetParameters().Length != 0) continue;
                    if (!typeof(IEnumerator).IsAssignableFrom(method.ReturnType)) continue;
                    if (!methods.ContainsKey(method.Name)) methods[method.Name] = method;
                }
            }
            catch { }
            // Whatever was collected before a reflection failure, even an empty map, is cached, so
            // the type is not scanned again.
            CoroutineMethodCache[type] = methods;
            return methods;
        }

        /// <summary>
        /// Derives method names to try from a field name. Trace for "_beatSwitchCo": there is no
        /// "m_" prefix, trimming underscores gives "beatSwitchCo", the suffix "Co" strips to
        /// "beatSwitch", and the candidates are beatSwitch, BeatSwitch, BeatSwitchRoutine,
        /// BeatSwitchCoroutine, BeatSwitchCo, beatSwitchCo and BeatSwitchCo.
        /// </summary>
        private static string[] CoroutineMethodCandidates(string fieldName)
        {
            string stem = fieldName;
            // The "m_" prefix is matched case-sensitively and removed once before underscores are
            // trimmed, so "m__x" becomes "x".
            if (stem.StartsWith("m_", StringComparison.Ordinal))
                stem = stem.Substring(2);
            stem = stem.TrimStart('_');
            // A name made only of underscores, or just "m_", yields no candidates, which also
            // keeps the indexing into verb and stem below in range.
            if (string.IsNullOrEmpty(stem)) return new string[0];
            // Strip the launcher suffix so only the verb stem remains:
            // "_StartRoutine" -> "Start", "_beatSwitchCo" -> "beatSwitch"; then
            // try the stem itself and a title-cased form with the usual
            // launcher endings.
            string verb = stem;
            // Order matters: compared ignoring case, "Coroutine" also ends with "routine", so
            // "fooCoroutine" would become "fooCo" if "Routine" came first. Longer suffixes are
            // listed ahead of the ones they end with.
            string[] suffixes = { "CoroutineHandle", "RoutineHandle", "Coroutine", "Corutine",
                "Routine", "Handle", "Runner", "Loop", "Co", "CR" };
            // Only the first matching suffix is stripped, and never the whole name: a field called
            // "Routine" keeps "Routine" as its verb.
            for (int i = 0; i < suffixes.Length; i++)
                if (verb.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)
                    && verb.Length > suffixes[i].Length)
                {
                    verb = verb.Substring(0, verb.Length - suffixes[i].Length);
                    break;
                }
            string title = char.ToUpperInvariant(verb[0])
                + (verb.Length > 1 ? verb.Substring(1) : string.Empty);
            // Entries can coincide, especially under the case-insensitive cache, which does no
            // harm because lookups stop at the first hit.
            return new[]
            {
                verb,
                title,
                title + "Routine",
                title + "Coroutine",
                title + "Co",
                stem,
                char.ToUpperInvariant(stem[0]) + (stem.Length > 1 ? stem.Substring(1) : string.Empty)
            };
        }

        /// <summary>
        /// Returns the name as declared on the method rather than the field-derived one, or null
        /// when nothing matches.
        /// </summary>
        private static string GuessCoroutineMethod(Type type, string fieldName)
        {
            if (type == null || string.IsNullOrEmpty(fieldName)) return null;
            MethodInfo method = FindCoroutineMethod(type, fieldName);
            return method == null ? null : method.Name;
        }

        /// <summary>
        /// Lists every Coroutine-typed instance field from the type up to, but not including,
        /// MonoBehaviour. Using DeclaredOnly at each level picks up private fields of base classes,
        /// which a single flattened GetFields call on the derived type leaves out, and keeps any
        /// field from appearing twice.
        /// </summary>
        private static FieldInfo[] GetCoroutineFields(Type type)
        {
            FieldInfo[] fields;
            if (CoroutineFieldCache.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> found = new List<FieldInfo>(2);
            for (Type current = type;
                current != null && current != typeof(MonoBehaviour) && current != typeof(object);
                current = current.BaseType)
            {
                FieldInfo[] declared = current.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                for (int i = 0; i < declared.Length; i++)
                {
                    FieldInfo field = declared[i];
                    // Only fields declared exactly as Coroutine match.
                    if (field.FieldType == typeof(Coroutine)) found.Add(field);
                }
            }
            fields = found.ToArray();
            // An empty result is cached too, so a type without coroutine fields is scanned only
            // once.
            CoroutineFieldCache[type] = fields;
            return fields;
        }

        /// <summary>
        /// Gathers the live components a savestate refers to in a fixed order: player, player
        /// parts, extras, HUD, enemies, level elements, then doors. Duplicates are dropped, and a
        /// null state gives an empty list.
        /// </summary>
        private static List<Component> CollectCoroutineComponents(Savestate state)
        {
            List<Component> components = new List<Component>(64);
            if (state == null) return components;
            if (state.Player != null && state.Player.Extra != null)
                AddCoroutineComponent(components, state.Player.Extra.Component);
            if (state.PlayerParts != null)
                for (int i = 0; i < state.PlayerParts.Count; i++)
                    if (state.PlayerParts[i] != null)
                        AddCoroutineComponent(components, state.PlayerParts[i].Component);
            if (state.ExtraComponents != null)
                for (int i = 0; i < state.ExtraComponents.Count; i++)
                    AddCoroutineComponent(components, state.ExtraComponents[i].Component);
            if (state.HudParts != null)
                for (int i = 0; i < state.HudParts.Count; i++)
                    AddCoroutineComponent(components, state.HudParts[i].Component);
            if (state.Enemies != null)
                for (int i = 0; i < state.Enemies.Count; i++)
                {
                    EnemyState enemy = state.Enemies[i];
                    if (enemy == null) continue;
                    AddCoroutineComponent(components, enemy.Identifier);
                    // Lightweight enemies contribute only their identifier, not their behaviours.
                    if (!enemy.Lightweight && enemy.Behaviours != null)
                        for (int j = 0; j < enemy.Behaviours.Count; j++)
                            if (enemy.Behaviours[j] != null)
                                AddCoroutineComponent(components, enemy.Behaviours[j].Component);
                }
            if (state.LevelElements != null)
                for (int i = 0; i < state.LevelElements.Count; i++)
                {
                    LevelElementState element = state.LevelElements[i];
                    if (element != null && element.Component != null)
                        AddCoroutineComponent(components, element.Component.Component);
                }
            if (state.Doors != null)
                for (int i = 0; i < state.Doors.Count; i++)
                {
                    DoorState door = state.Doors[i];
                    if (door == null) continue;
                    // A door adds its own component, its generic snapshot's component and each
                    // part's snapshot component.
                    AddCoroutineComponent(components, door.Door);
                    if (door.Generic != null)
                        AddCoroutineComponent(components, door.Generic.Component);
                    if (door.Parts != null)
                        for (int j = 0; j < door.Parts.Count; j++)
                            if (door.Parts[j] != null && door.Parts[j].Snapshot != null)
                                AddCoroutineComponent(components, door.Parts[j].Snapshot.Component);
                }
            return components;
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed component compare equal to null, so
        /// destroyed ones are skipped before IsAlive is asked. Deduplication is by reference,
        /// through List.Contains.
        /// </summary>
        private static void AddCoroutineComponent(List<Component> into, Component component)
        {
            if (component == null || !GameBridge.IsAlive(component)) return;
            if (!into.Contains(component)) into.Add(component);
        }

        public Savestate StartState { get; private set; }
        public bool HasStartState { get { return StartState != null; } }

        /// <summary>
        /// Every tracked object in creation order. CaptureRebuilds walks this list, and
        /// MaxRebuildRecords caps its size.
        /// </summary>
        private readonly List<RebuildRecord> _rebuilds = new List<RebuildRecord>(64);
        /// <summary>
        /// Keyed by GameObject instance ID. After a rebuild, both the original's ID and the copy's
        /// ID map to the same record, so references saved against either one resolve to the current
        /// object.
        /// </summary>
        private readonly Dictionary<int, RebuildRecord> _rebuildById = new Dictionary<int, RebuildRecord>();
        /// <summary>
        /// Both sets hold only what the current RestoreRebuilds pass retired or rebuilt. They are
        /// cleared at the start of that pass and read by ResolveRebuiltElement and FinalizeRebuilt.
        /// </summary>
        private readonly HashSet<GameObject> _retired = new HashSet<GameObject>();
        private readonly HashSet<GameObject> _rebuiltNow = new HashSet<GameObject>();
        private System.Type _breakableType;
        private System.Type _glassType;
        /// <summary>
        /// Handle of the scene the backups belong to; it stays -1 until EnsureRebuildScene first
        /// records one.
        /// </summary>
        private int _rebuildScene = -1;
        private GameObject _rebuildHolder;
        /// <summary>
        /// One-shot warning flags: _warnedRebuildCap is reset on each scene change, while
        /// _warnedBrokenField never is.
        /// </summary>
        private bool _warnedRebuildCap;
        private bool _warnedBrokenField;
        private const int MaxBehavioursPerEnemy = 4096;
        private const int MaxAnimatorsPerEnemy = 1024;
        private const int MaxCollidersPerEnemy = 4096;
        private const int MaxParticlesPerEnemy = 2048;
        private const int MaxPlayerAnimators = 1024;
        /// <summary>
        /// Effectively a per-scene limit, since EnsureRebuildScene empties _rebuilds when the scene
        /// changes.
        /// </summary>
        private const int MaxRebuildRecords = 100000;
        private const int MaxWorldAudio = 1024;

        /// <summary>
        /// Slots are indexed 0 to SlotCount - 1; HasSlot and GetSlot treat any other index as
        /// empty.
        /// </summary>
        public const int SlotCount = 10;
        public const int DefaultHistoryTicks = 120;
        private const double SlowCaptureMilliseconds = 60d;
        private const int FieldCap = 1024;
        private const int RefCap = 1024;
        private const int MaxDeepDepth = 6;
        private const int MaxDeepNodes = 200000;
        private const double RebaseWindow = 100000d;
        private const int MaxEnemyChildObjects = 4096;
        private const int MaxInvokeTraceEntries = 4096;
        private const int MaxLevelElements = 100000;
        private const int MaxLevelTypes = 4096;
        private const int MaxElementAnimators = 1024;
        private const int MaxLevelAnimators = 100000;
        private const int MaxAnimatorsPerTarget = 1024;
        private const int MaxAnimatorTargetScan = 100000;
        private const int MaxLevelTargets = 100000;
        private const int MaxRigScripts = 8192;
        private const int MaxRigActive = 100000;
        private const int MaxRigParticles = 8192;
        private const int MaxRigAudio = 4096;
        private const int MaxElementColliders = 4096;
        private const int MaxPlayerColliders = 4096;
        private const float MaxParticleResimulate = 6f;
        private const int MaxJoints = 4096;
        private const int MaxProps = 1024;
        private const int MaxParticleSeeds = 2048;
        private const int MaxGasolineStains = 4096;
        private const float PropMotionEpsilon = 0.0001f;

        private readonly Plugin _plugin;
        private readonly GameBridge _bridge;
        private readonly RngController _rng;
        private bool _typesResolved;
        public System.Action ResetHitstop;
        private bool _warnedSlowCapture;
        private bool _historyLight;
        private int _slowHistoryRun;
        private bool _warnedSlowFullCapture;
        private GameObject _templateHolder;
        private static float _restoreTimeDelta;
        private static float _restoreUnscaledDelta;
        private static double _restoreInputDelta;
        private static bool _lightCapture;
        private static Action<string> _staticWarn;
        private static Assembly _gameAssemblyStatic;
        private static NavMeshPath s_bakePath;
        private static System.Type _mathRandomType;
        private static bool _mathRandomSearched;
        private Assembly _gameAssembly;
        private System.Type _fistControlType;

        /// <summary>
        /// Norefresh entries by hash, compared ordinally and so case-sensitively. Entries from
        /// several scenes can coexist here until they are pruned.
        /// </summary>
        private readonly Dictionary<string, NorefreshEntry> _norefresh =
            new Dictionary<string, NorefreshEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed array of SlotCount entries, where null marks an empty slot.
        /// </summary>
        private readonly Savestate[] _slots = new Savestate[SlotCount];
        private readonly List<System.Type> _projectileTypes = new List<System.Type>(8);
        private readonly List<System.Type> _auxiliaryTypes = new List<System.Type>(4);
        private readonly Dictionary<string, GameObject> _templates =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private string _templateScene = string.Empty;
        private SnapshotRing _history = new SnapshotRing(DefaultHistoryTicks);
        private readonly List<FieldPlan> _staticPlans = new List<FieldPlan>(8);
        private readonly List<System.Type> _extraTypes = new List<System.Type>(2);
        private readonly Dictionary<string, float> _invokeFirstSeen =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _invokeDeclaredDelay =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly List<System.Type> _sequenceTypes = new List<System.Type>(8);
        private readonly List<System.Type> _levelTypes = new List<System.Type>(48);
        private readonly List<System.Type> _transientTypes = new List<System.Type>(12);
        /// <summary>
        /// Rebuild appends rebuilt components here so that later captures see them;
        /// _levelCacheScene starts at -1.
        /// </summary>
        private readonly List<Component> _levelCache = new List<Component>(256);
        private int _levelCacheScene = -1;

        public SaveStateManager(Plugin plugin, GameBridge bridge, RngController rng)
        {
            _plugin = plugin;
            _bridge = bridge;
            _rng = rng;
            // _staticWarn is static, so each constructed manager replaces it, and static helpers
            // log through the most recently constructed manager's plugin.
            _staticWarn = message => _plugin.LogWarning(message);
            _bridge.Entities.RebuiltLookup = LookupRebuiltComponent;
        }

        public bool HasSlot(int slot)
        {
            // Negative indices and indices of SlotCount or more report no slot rather than
            // throwing.
            return slot >= 0 && slot < SlotCount && _slots[slot] != null;
        }

        public Savestate GetSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return null;
            return _slots[slot];
        }

        // Rebuild for the objects a backward load has to undo outright.
        //
        // When a Breakable or Glass is tracked while intact, an inactive copy of
        // its object is parked under a hidden holder. When a restore finds the
        // object broken or missing although it was intact at the save, the
        // broken one is retired and the copy is put back in its place.

        private System.Type _identifierType;

        /// <summary>
        /// Looks both types up by name on the bridge. A missing type only disables that kind of
        /// rebuild, because IsRebuildType then never matches it.
        /// </summary>
        private void ResolveRebuildTypes()
        {
            _breakableType = _bridge.FindType("Breakable");
            _glassType = _bridge.FindType("Glass");
            if (_breakableType == null)
                _plugin.LogWarning("Type Breakable not found; broken breakables will not come back on a savestate load.");
            if (_glassType == null)
                _plugin.LogWarning("Type Glass not found; shattered glass will not come back on a savestate load.");
        }

        private bool IsRebuildType(System.Type type)
        {
            // A null argument never matches, even when both resolved types are null.
            return type != null && (type == _breakableType || type == _glassType);
        }

        // The bridge's entity lookup calls this when one of its saved refs points
        // at an object that is gone: hand it the rebuilt copy's component.
        private Component LookupRebuiltComponent(int objectId, System.Type type)
        {
            // Instance ID 0 is rejected outright. The record's Current is the latest rebuilt copy,
            // or the original if it was never rebuilt; when that object is destroyed as well, the
            // result is null.
            if (type == null || objectId == 0) return null;
            RebuildRecord record;
            if (!_rebuildById.TryGetValue(objectId, out record)) return null;
            GameObject go = record.Current;
            return go == null ? null : go.GetComponent(type);
        }

        private bool IsRebuildBackup(Component component)
        {
            // True for anything whose root transform is the hidden holder. That covers every
            // backup, and also a rebuilt copy in the short span between its Instantiate under the
            // holder and its reparenting in Rebuild.
            return _rebuildHolder != null && component != null
                && component.transform.root == _rebuildHolder.transform;
        }

        // Backups only belong to the scene they were taken in. When the active
        // scene has changed since, every backup and the holder are destroyed and
        // the records dropped.
        private void EnsureRebuildScene()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (scene == _rebuildScene) return;
            _rebuildScene = scene;

            // Object.Destroy takes effect at the end of the frame, but the lists are cleared at
            // once, so no record from the old scene is consulted again.
            for (int i = 0; i < _rebuilds.Count; i++)
                if (_rebuilds[i].Backup != null) UnityEngine.Object.Destroy(_rebuilds[i].Backup);
            _rebuilds.Clear();
            _rebuildById.Clear();
            if (_rebuildHolder != null) UnityEngine.Object.Destroy(_rebuildHolder);
            _rebuildHolder = null;
            // Lets the new level's own objects warn about the cap again.
            _warnedRebuildCap = false;
        }

        private GameObject RebuildHolder()
        {
            // Unity's null check also catches a holder that was destroyed, for example together
            // with its scene, and a new one is created in its place.
            if (_rebuildHolder == null)
            {
                _rebuildHolder = new GameObject("[TAS rebuild backups]");
                // The holder is inactive, so copies instantiated under it are inactive in the
                // hierarchy, and their scripts get no Awake or Update until they are moved out.
                _rebuildHolder.SetActive(false);
            }
            return _rebuildHolder;
        }

        // Reads the component's "broken" field.
        private bool ReadBroken(Component component)
        {
            // A null component counts as broken, so IsBrokenNow treats a missing component like a
            // destroyed object.
            if (component == null) return true;
            FieldInfo field = NamedField(component.GetType(), "broken");
            if (field == null || field.FieldType != typeof(bool))
            {
                // Game update renamed or retyped the field. Treating it as
                // "still broken" would park a fresh copy of EVERY breakable on
                // every load, so stay intact instead and say so once.
                if (!_warnedBrokenField)
                {
                    _warnedBrokenField = true;
                    _plugin.LogWarning(component.GetType().Name
                        + ".broken not found; it is treated as intact for savestates.");
                }
                return false;
            }
            // A failed read also counts as intact.
            try { return (bool)field.GetValue(component); }
            catch { return false; }
        }

        /// <summary>
        /// Worked cases: a destroyed Current gives true; a null ComponentType, as for a
        /// destroyOnBreak extra with neither component, gives false for as long as the object
        /// lives; a live object missing its component gives true; otherwise the broken field
        /// decides.
        /// </summary>
        private bool IsBrokenNow(RebuildRecord record)
        {
            GameObject current = record.Current;
            // Destroyed: treat as broken.
            if (current == null) return true;
            if (record.ComponentType == null) return false;
            Component component = current.GetComponent(record.ComponentType);
            return component == null || ReadBroken(component);
        }

        // Captures a Breakable or Glass while it is still intact: it is not
        // broken and not already tracked.
        private void TrackRebuildable(Component component)
        {
            // Only components whose exact type is Breakable or Glass qualify, because
            // IsRebuildType compares types with ==, so a subclass does not.
            if (component == null || !IsRebuildType(component.GetType())) return;
            GameObject go = component.gameObject;
            // Tracking is per GameObject. A second qualifying component on an already tracked
            // object is skipped, and so is a rebuilt copy, whose ID Rebuild has already mapped.
            if (_rebuildById.ContainsKey(go.GetInstanceID())) return;
            if (ReadBroken(component)) return;
            RebuildRecord record = CreateRebuildRecord(go, component.GetType());
            if (record == null) return;

            // Everything that counts as this object's targets, resolved now,
            // while the object is intact.
            HashSet<GameObject> targets = new HashSet<GameObject>();
            // The HashSet removes duplicate targets before they are stored on the record.
            CollectTargetObjects(component, targets, 0);
            record.Targets.AddRange(targets);

            // destroyOnBreak: objects outside this one that go away with it are
            // tracked as records of their own.
            GameObject[] doomed = GetReferenceArray<GameObject>(component, "destroyOnBreak");
            for (int i = 0; i < doomed.Length; i++)
            {
                GameObject extra = doomed[i];
                // Skipped here: null entries, objects outside a valid scene such as prefab assets,
                // children of this object (already inside its backup), and objects that are
                // already tracked.
                if (extra == null || !extra.scene.IsValid() || extra.transform.IsChildOf(go.transform)) continue;
                if (_rebuildById.ContainsKey(extra.GetInstanceID())) continue;
                System.Type extraType = null;
                // Breakable is checked before Glass. An extra with neither component gets a null
                // type, so its record only tracks whether the object is alive, and it gets no
                // targets.
                if (_breakableType != null && extra.GetComponent(_breakableType) != null) extraType = _breakableType;
                else if (_glassType != null && extra.GetComponent(_glassType) != null) extraType = _glassType;
                // An extra that CreateRebuildRecord refuses is simply left untracked.
                CreateRebuildRecord(extra, extraType);
            }
        }

        private RebuildRecord CreateRebuildRecord(GameObject go, System.Type componentType)
        {
            if (_rebuilds.Count >= MaxRebuildRecords)
            {
                // Warns only once per scene, because EnsureRebuildScene resets the flag.
                if (!_warnedRebuildCap)
                {
                    _warnedRebuildCap = true;
                    _plugin.LogWarning("More than " + MaxRebuildRecords
                        + " breakable objects in this level; the rest will not come back on a savestate load.");
                }
                return null;
            }
            // Objects with an identifier component anywhere below them are not
            // recorded.
            if (_identifierType != null && go.GetComponentInChildren(_identifierType, true) != null)
                return null;

            try
            {
                Transform origin = go.transform;
                // Instantiating with worldPositionStays false under the inactive holder makes the
                // copy inactive at once and keeps the local position, rotation and scale it had
                // under the original parent.
                GameObject backup = UnityEngine.Object.Instantiate(go, RebuildHolder().transform, false);
                // Instantiate gives clones a "(Clone)" suffix; resetting the name keeps the copy's
                // name equal to the original's.
                backup.name = go.name;
                // The original's parent, sibling index, local transform and scene are kept so that
                // Rebuild can put a copy back in exactly that place.
                RebuildRecord record = new RebuildRecord
                {
                    Backup = backup,
                    Current = go,
                    ComponentType = componentType,
                    Parent = origin.parent,
                    HadParent = origin.parent != null,
                    SiblingIndex = origin.GetSiblingIndex(),
                    LocalPosition = origin.localPosition,
                    LocalRotation = origin.localRotation,
                    LocalScale = origin.localScale,
                    Name = go.name,
                    Scene = go.scene
                };
                CollectDebris(record, go);
                _rebuilds.Add(record);
                _rebuildById[go.GetInstanceID()] = record;
                return record;
            }
            catch (Exception ex)
            {
                // On any failure nothing is added to the lists, so the object stays untracked and
                // the caller gets null.
                _plugin.LogWarning("Could not keep an intact copy of " + go.name + ": " + ex.Message);
                return null;
            }
        }

        // Collects the rigidbody children of the object (not the root itself),
        // so a rebuild can destroy exactly the pieces this instance holds.
        private static void CollectDebris(RebuildRecord record, GameObject root)
        {
            record.Debris.Clear();
            // Inactive children are included. Because GameObject references are kept, Rebuild
            // still finds and destroys these pieces even if they are no longer under the root by
            // then.
            Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] != null && bodies[i].gameObject != root)
                    record.Debris.Add(bodies[i].gameObject);
        }

        /// <summary>
        /// Every record in the tracker is written, including those whose object is already gone.
        /// </summary>
        private void CaptureRebuilds(Savestate state, HashSet<GameObject> targets)
        {
            for (int i = 0; i < _rebuilds.Count; i++)
            {
                RebuildRecord record = _rebuilds[i];
                bool alive = record.Current != null;
                // RebuildState holds the record by reference, so later changes to its Current or
                // Backup are visible through this saved state.
                state.Rebuilds.Add(new RebuildState
                {
                    Record = record,
                    Alive = alive,
                    Broken = IsBrokenNow(record)
                });
                // The record's targets are captured along with the object.
                for (int t = 0; t < record.Targets.Count; t++)
                    AddTarget(record.Targets[t], targets);
            }
        }

        /// <summary>
        /// restored counts only successful rebuilds. Intact at the save and intact now: nothing
        /// happens. Intact at the save but broken or gone now: the current object is retired and
        /// the copy rebuilt (+1). Gone at the save: any current object is retired. A Breakable
        /// broken at the save: the current one is retired even if it is intact now. Glass broken at
        /// the save and intact now: Shatter is invoked.
        /// </summary>
        private void RestoreRebuilds(Savestate state, ref int restored)
        {
            // The per-pass sets are cleared before the early return, so an empty restore leaves no
            // stale entries for ResolveRebuiltElement or FinalizeRebuilt.
            _retired.Clear();
            _rebuiltNow.Clear();
            if (state.Rebuilds.Count == 0) return;
            // Runs before any record is touched, so backups from a previous scene are discarded
            // first.
            EnsureRebuildScene();

            for (int i = 0; i < state.Rebuilds.Count; i++)
            {
                RebuildState saved = state.Rebuilds[i];
                RebuildRecord record = saved.Record;
                if (record == null) continue;
                try
                {
                    bool brokenNow = IsBrokenNow(record);
                    if (saved.Alive && !saved.Broken)
                    {
                        // Intact at the save: only act when the object broke
                        // after it.
                        if (!brokenNow) continue;
                        Retire(record.Current);
                        // When no backup is left, the object stays retired and is not counted.
                        if (!Rebuild(record)) continue;
                        restored++;
                    }
                    else if (!saved.Alive || record.ComponentType != _glassType)
                    {
                        // Gone at the save, or a broken non-glass object: the
                        // current object goes.
                        if (record.Current != null) Retire(record.Current);
                    }
                    else
                    {
                        // Glass broken at the save but intact now: shatter it.
                        if (brokenNow) continue;
                        Component glass = record.Current.GetComponent(record.ComponentType);
                        // A false from TryInvoke only logs a warning, and the glass stays intact.
                        if (!TryInvoke(glass, "Shatter"))
                            _plugin.LogWarning("Glass.Shatter not found; a glass broken at the save stays intact.");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one record is logged, and the loop goes on with the next one.
                    _plugin.LogWarning("Breakable restore skipped for " + record.Name + ": " + ex.Message);
                }
            }
        }

        // SetActive(false) first keeps the object from doing anything until
        // the destroy takes effect.
        private void Retire(GameObject go)
        {
            if (go == null) return;
            // Recorded before destruction so that code later in this pass treats the object as
            // gone, even though Unity only destroys it at the end of the frame.
            _retired.Add(go);
            try { go.SetActive(false); } catch { }
            UnityEngine.Object.Destroy(go);
        }

        // Puts a fresh copy of the intact backup back in the original's place,
        // under the original's parent.
        private bool Rebuild(RebuildRecord record)
        {
            // A backup can be missing if it has been destroyed, for example when
            // EnsureRebuildScene discarded an old scene's backups.
            if (record.Backup == null)
            {
                _plugin.LogWarning("No intact copy of " + record.Name + " is left; it cannot be rebuilt.");
                return false;
            }
            // The backup itself stays parked so it can be instantiated again on later loads; only
            // this fresh copy is placed. It starts under the inactive holder, so none of its
            // scripts run before it is positioned.
            GameObject go = UnityEngine.Object.Instantiate(record.Backup, RebuildHolder().transform, false);
            go.name = record.Name;
            Transform tr = go.transform;

            Transform parent = record.Parent;
            // A record whose parent has been destroyed is still rebuilt, at the scene root, with a
            // warning; Unity's null check makes a destroyed parent read as null.
            if (record.HadParent && parent == null)
                _plugin.LogWarning("The parent of " + record.Name + " is gone; it is rebuilt at the scene root.");
            // worldPositionStays false makes the saved local values below apply relative to the
            // new parent; with a null parent the copy lands at the root of its current scene.
            tr.SetParent(parent, false);
            // Without a parent the copy is moved into the scene it came from.
            if (parent == null && record.Scene.IsValid() && record.Scene.isLoaded && go.scene != record.Scene)
                SceneManager.MoveGameObjectToScene(go, record.Scene);
            tr.localPosition = record.LocalPosition;
            tr.localRotation = record.LocalRotation;
            tr.localScale = record.LocalScale;
            // SetSiblingIndex is wrapped in a try, so a failure there does not abort the rebuild.
            try { tr.SetSiblingIndex(record.SiblingIndex); } catch { }

            // The copy carries its own debris; the pieces of the previous
            // instance are destroyed.
            for (int i = 0; i < record.Debris.Count; i++)
                if (record.Debris[i] != null) UnityEngine.Object.Destroy(record.Debris[i]);
            // The new copy's own rigidbody children become the debris list for the next rebuild.
            CollectDebris(record, go);

            record.Current = go;
            // The old instance ID stays mapped as well, so references to either object reach this
            // record.
            _rebuildById[go.GetInstanceID()] = record;
            // FinalizeRebuilt checks this set later in the same pass.
            _rebuiltNow.Add(go);

            // Keep the rebuilt component in the level cache so later captures
            // see it.
            if (record.ComponentType != null)
            {
                Component live = go.GetComponent(record.ComponentType);
                // The Contains check keeps the same component from being added twice.
                if (live != null && !_levelCache.Contains(live)) _levelCache.Add(live);
            }
            return true;
        }

        // Resolves a level element whose saved root was retired or is gone to
        // the object its rebuild record currently points at, and moves the
        // element's component and body over to it.
        private GameObject ResolveRebuiltElement(LevelElementState element)
        {
            // Returns the saved root unchanged when it is alive and was not retired in this pass.
            // Otherwise the record found through RootId supplies its current object, or null when
            // there is no record or its object was retired too.
            GameObject saved = element.Root;
            if (saved != null && _retired.Contains(saved)) saved = null;

            RebuildRecord record;
            // A root retired in this pass still compares non-null until Unity destroys it, which
            // is why _retired is checked rather than relying on the null test alone.
            if (saved != null || !_rebuildById.TryGetValue(element.RootId, out record)) return saved;

            GameObject current = record.Current;
            if (current == null || _retired.Contains(current)) return null;
            element.Root = current;

            ComponentSnapshot snapshot = element.Component;
            // ReferenceEquals only requires a managed reference. A destroyed component compares
            // equal to null under Unity's ==, yet its GetType still gives the type to look up on
            // the new object.
            if (snapshot != null && !ReferenceEquals(snapshot.Component, null))
            {
                Component live = current.GetComponent(snapshot.Component.GetType());
                if (live != null) snapshot.Component = live;
            }
            if (element.Body != null)
                element.Body.Body = current.GetComponent<Rigidbody>();
            return current;
        }

        // For an object rebuilt in this restore pass, a RespawnFinalizer is added
        // that re-applies the captured field values later.
        private void FinalizeRebuilt(GameObject root, ComponentSnapshot snapshot)
        {
            // Only objects rebuilt in this pass get a finalizer; any other root, or a null
            // argument, is ignored.
            if (root == null || snapshot == null || !_rebuiltNow.Contains(root)) return;
            try
            {
                RespawnFinalizer finalizer = root.AddComponent<RespawnFinalizer>();
                Component target = snapshot.Component;
                List<FieldState> fields = snapshot.Fields;
                // The closure captures the component and the field list as they are now. If the
                // component has been destroyed by the time Reapply runs, Unity's null check skips
                // it.
                finalizer.Reapply = () =>
                {
                    if (target != null) ApplyFields(target, fields);
                };
            }
            catch { }
        }

        private Component FindMusicComponent(string typeName)
        {
            // Returns the first active object of the named type that FindObjectOfType finds, or
            // null when the type is unknown or the search throws.
            System.Type type = _bridge.FindType(typeName);
            if (type == null) return null;
            try { return UnityEngine.Object.FindObjectOfType(type) as Component; }
            catch { return null; }
        }

        // Destroys boss helper objects alive now that the saved boss state does
        // not hold, except template clones and anything under the player.
        private int SweepBossHelpers(BossModuleState boss)
        {
            // Saved helpers are matched by their root GameObject.
            HashSet<GameObject> known = new HashSet<GameObject>();
            for (int i = 0; i < boss.Helpers.Count; i++)
                if (boss.Helpers[i] != null && boss.Helpers[i].Root != null)
                    known.Add(boss.Helpers[i].Root);

            Transform player = _bridge.PlayerTransform;
            int swept = 0;
            for (int i = 0; i < BossHelperTypeNames.Length; i++)
            {
                System.Type type = _bridge.FindType(BossHelperTypeNames[i]);
                if (type == null) continue;
                UnityEngine.Object[] found;
                // FindObjectsOfType returns only active objects, so inactive helpers are never
                // swept, and a type whose search throws is skipped.
                try { found = UnityEngine.Object.FindObjectsOfType(type); }
                catch { continue; }
                for (int j = 0; j < found.Length; j++)
                {
                    Component component = found[j] as Component;
                    if (component == null) continue;
                    GameObject go = component.gameObject;
                    if (known.Contains(go)) continue;
                    // Objects outside a valid scene, template clones and anything under the player
                    // are kept. Worked case: the save held two helpers and three are alive now, so
                    // the one not in the saved set is destroyed and 1 is returned.
                    if (!go.scene.IsValid() || IsTemplateClone(go)) continue;
                    if (player != null && go.transform.IsChildOf(player)) continue;
                    // Destroy is deferred, so a swept object still exists until the end of the
                    // frame.
                    UnityEngine.Object.Destroy(go);
                    swept++;
                }
            }
            return swept;
        }
    }
}
