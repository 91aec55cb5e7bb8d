using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        // ============================== reflection core ==============================

        /// <summary>
        /// Saved fields of type UnityEngine.Object (and interface or object fields), per type. The
        /// field plans leave these out at a script's own level, so they are captured here.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> ReferenceFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Invoke calls found in a type's own code: the method name and the delay written there.
        /// </summary>
        private static readonly Dictionary<Type, InvokeInfo[]> KnownInvokeCache =
            new Dictionary<Type, InvokeInfo[]>();
        /// <summary>
        /// A player field counts as an effect handle when its name contains one of these, case
        /// insensitive.
        /// </summary>
        private static readonly string[] EffectNameParts = {
            "particle", "effect", "fx", "spark", "trail", "scrape", "flash", "sound"
        };
        // The player's vitals under the names the bridge reads them by.
        private static readonly string[] PlayerHealthNames = { "hp", "health", "currentHealth", "hitPoints" };
        private static readonly string[] AntiHpNames = { "antiHp", "antiHP", "hardDamage", "antiHealth" };
        private static readonly string[] StaminaNames = { "boostCharge", "stamina", "staminaMeter", "staminaPoints", "stam" };
        private const string GasolineStainTypeName = "GasolineStain";

        /// <summary>
        /// A saved component that still exists, or null. Destroyed components compare equal to
        /// null, so every caller counts them as missing.
        /// </summary>
        private static Component Resolve(Component component)
        {
            return GameBridge.IsAlive(component) ? component : null;
        }

        private static bool IsGameScript(Type type)
        {
            // Only the game's own scripts carry state worth saving; Unity's and the tool's do not.
            return type != null && IsGameType(type);
        }

        /// <summary>
        /// Walks the base classes one level at a time, so private fields of a base class are found.
        /// Misses are cached as null.
        /// </summary>
        private static FieldInfo NamedField(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            Dictionary<string, FieldInfo> fields;
            if (!NamedFieldCache.TryGetValue(type, out fields))
            {
                fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                NamedFieldCache[type] = fields;
            }
            FieldInfo field;
            if (fields.TryGetValue(name, out field)) return field;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);
                if (field != null) break;
            }
            fields[name] = field;
            return field;
        }

        // Reads one named field when its type fits T; anything else gives default(T).
        private static T GetValue<T>(object target, string name)
        {
            if (target == null) return default(T);
            FieldInfo field = NamedField(target.GetType(), name);
            if (field == null || !typeof(T).IsAssignableFrom(field.FieldType)) return default(T);
            try { return (T)field.GetValue(target); }
            catch { return default(T); }
        }

        // Writes one named field only when it has exactly type T and is writable.
        private static void SetValue<T>(object target, string name, T value)
        {
            if (target == null) return;
            FieldInfo field = NamedField(target.GetType(), name);
            if (field == null || field.FieldType != typeof(T) || field.IsInitOnly) return;
            try { field.SetValue(target, value); }
            catch { }
        }

        private static bool GetBool(object target, string name) { return GetValue<bool>(target, name); }
        private static int GetInt(object target, string name) { return GetValue<int>(target, name); }
        private static Vector3 GetVector3(object target, string name) { return GetValue<Vector3>(target, name); }
        private static void SetBool(object target, string name, bool value) { SetValue(target, name, value); }
        private static void SetInt(object target, string name, int value) { SetValue(target, name, value); }
        private static void SetVector3(object target, string name, Vector3 value) { SetValue(target, name, value); }

        private static T GetReference<T>(object target, string name) where T : Object
        {
            return GetValue<object>(target, name) as T;
        }

        /// <summary>
        /// Reads an array or list field of T. Never null: a missing field gives an empty array.
        /// </summary>
        private static T[] GetReferenceArray<T>(object target, string name) where T : Object
        {
            object raw = GetValue<object>(target, name);
            T[] array = raw as T[];
            if (array != null) return array;
            List<T> items = new List<T>();
            IEnumerable sequence = raw as IEnumerable;
            if (sequence != null)
                foreach (object item in sequence)
                {
                    T typed = item as T;
                    if (typed != null) items.Add(typed);
                }
            return items.ToArray();
        }

        // Member lookups by candidate names go through the bridge, which also finds properties and
        // converts numbers to the member's type.
        private object ReadMember(object target, string[] names) { return _bridge.GetMember(target, names); }
        private float ReadFloat(object target, string[] names, float fallback) { return GameBridge.ToFloat(ReadMember(target, names), fallback); }
        private int ReadInt(object target, string[] names, int fallback) { return GameBridge.ToInt(ReadMember(target, names), fallback); }
        private bool ReadBool(object target, string[] names, bool fallback) { return GameBridge.ToBool(ReadMember(target, names), fallback); }
        private bool SetMember(object target, string[] names, object value) { return _bridge.SetMember(target, names, value); }

        /// <summary>
        /// Calls a parameterless method by name, private ones and those of base classes included.
        /// False when the target or the method is missing or the call throws.
        /// </summary>
        private static bool TryInvoke(Component target, string methodName)
        {
            if (!GameBridge.IsAlive(target)) return false;
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(target, null);
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        private static FieldInfo[] GetReferenceFields(Type type)
        {
            FieldInfo[] fields;
            if (ReferenceFieldCache.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> found = new List<FieldInfo>(8);
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                FieldInfo[] declared = t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                for (int i = 0; i < declared.Length; i++)
                {
                    FieldInfo field = declared[i];
                    if (field.IsLiteral || field.IsInitOnly) continue;
                    Type ft = field.FieldType;
                    // Engine references, plus fields typed object or as one of the game's
                    // interfaces, which the field plans cannot copy but whose identity can be kept.
                    if (typeof(Object).IsAssignableFrom(ft) || ft == typeof(object)
                        || (ft.IsInterface && IsGameType(ft)))
                        found.Add(field);
                }
            }
            fields = found.ToArray();
            ReferenceFieldCache[type] = fields;
            return fields;
        }

        private static List<ObjectFieldState> CaptureReferences(object target, int max)
        {
            if (target == null) return null;
            FieldInfo[] fields = GetReferenceFields(target.GetType());
            List<ObjectFieldState> refs = new List<ObjectFieldState>(Mathf.Min(max, fields.Length));
            for (int i = 0; i < fields.Length && refs.Count < max; i++)
            {
                object value;
                try { value = fields[i].GetValue(target); } catch { continue; }
                ObjectFieldState entry = new ObjectFieldState { Field = fields[i] };
                Object unity = value as Object;
                if (value == null) entry.WasNull = true;
                // A reference already destroyed at capture is left out, so restore keeps the field.
                else if (!ReferenceEquals(unity, null)) { if (unity == null) continue; entry.Value = unity; }
                else if (value is IEnumerator || value is Delegate) continue;
                else entry.Plain = value;
                refs.Add(entry);
            }
            if (refs.Count >= max && fields.Length > max) NoteCap("references per script", max);
            return refs;
        }

        private static void ApplyReferences(object target, List<ObjectFieldState> refs)
        {
            if (target == null || refs == null) return;
            for (int i = 0; i < refs.Count; i++)
            {
                ObjectFieldState entry = refs[i];
                try
                {
                    if (entry.WasNull) entry.Field.SetValue(target, null);
                    // An object destroyed since the save is not written back; the field keeps what
                    // it holds now.
                    else if (!ReferenceEquals(entry.Value, null)) { if (entry.Value != null) entry.Field.SetValue(target, entry.Value); }
                    else if (entry.Plain != null) entry.Field.SetValue(target, entry.Plain);
                }
                catch { }
            }
        }

        /// <summary>
        /// Refills a plain object's fields from a captured node, field by field in the order of its
        /// plan. Collections and objects it already holds are refilled in place.
        /// </summary>
        private static void RestoreObject(DeepValue node, object instance, bool foreign)
        {
            FieldPlan[] slots = node.Plan.Fields;
            if (slots == null || node.Items == null || instance == null) return;
            int count = Math.Min(slots.Length, node.Items.Length);
            for (int i = 0; i < count; i++)
            {
                DeepValue item = node.Items[i];
                // A field that could not be read at capture has no node and is left alone.
                if (item == null) continue;
                FieldPlan slot = slots[i];
                try
                {
                    object current = item.Kind >= PlanKind.Curve ? slot.Field.GetValue(instance) : null;
                    object value = RestoreDeep(item, current, foreign);
                    if (value == SkipValue || slot.ReadOnly) continue;
                    if (item.Kind == PlanKind.UnityRef && !GameBridge.IsAlive(value)) continue;
                    if (!slot.Field.FieldType.IsValueType && current != null && ReferenceEquals(value, current)) continue;
                    slot.Field.SetValue(instance, value);
                }
                catch { }
            }
        }

        // ============================== component snapshots ==============================

        private ComponentSnapshot CaptureComponent(Component component, int max)
        {
            if (!GameBridge.IsAlive(component)) return null;
            ComponentSnapshot snap = new ComponentSnapshot { Component = component };
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null)
            {
                snap.HasEnabled = true;
                snap.Enabled = behaviour.enabled;
            }
            snap.Fields = CaptureFields(component, max);
            snap.References = CaptureReferences(component, RefCap);
            snap.ListRefs = CaptureListRefs(component);

            MonoBehaviour mono = component as MonoBehaviour;
            if (mono != null)
            {
                snap.KnownInvokes = GetKnownInvokes(component.GetType());
                for (int i = 0; i < snap.KnownInvokes.Length; i++)
                {
                    InvokeInfo known = snap.KnownInvokes[i];
                    bool pending;
                    try { pending = mono.IsInvoking(known.Name); } catch { continue; }
                    if (!pending) continue;
                    if (snap.PendingInvokes == null) snap.PendingInvokes = new List<InvokeInfo>(2);
                    snap.PendingInvokes.Add(new InvokeInfo { Name = known.Name, Delay = known.Delay });
                }
            }

            // On the player, effect handles that are empty now are remembered apart, and their
            // reference entries dropped: RestorePlayerEffects destroys what they hold at load
            // before clearing them, which a plain null write would leave behind.
            Transform player = _bridge.PlayerTransform;
            if (player != null && component.transform.IsChildOf(player) && snap.References != null)
            {
                FieldInfo[] effects = GetEffectFields(component.GetType());
                for (int i = 0; i < effects.Length; i++)
                {
                    object value;
                    try { value = effects[i].GetValue(component); } catch { continue; }
                    if (value != null) continue;
                    if (snap.EmptyEffects == null) snap.EmptyEffects = new List<FieldInfo>(2);
                    snap.EmptyEffects.Add(effects[i]);
                }
                if (snap.EmptyEffects != null)
                    snap.References.RemoveAll(r => snap.EmptyEffects.Contains(r.Field));
            }
            return snap;
        }

        /// <summary>
        /// Puts a component back: enabled flag first, since OnEnable and OnDisable may write
        /// fields, then fields, references and lists, then its pending Invoke calls.
        /// </summary>
        private static void RestoreComponent(ComponentSnapshot snap)
        {
            if (snap == null || !GameBridge.IsAlive(snap.Component)) return;
            Component component = snap.Component;
            Behaviour behaviour = component as Behaviour;
            if (snap.HasEnabled && behaviour != null && behaviour.enabled != snap.Enabled)
            {
                try { behaviour.enabled = snap.Enabled; } catch { }
            }
            ApplyFields(component, snap.Fields);
            ApplyReferences(component, snap.References);
            RestoreListRefs(component, snap.ListRefs);

            MonoBehaviour mono = component as MonoBehaviour;
            if (mono == null || snap.KnownInvokes == null) return;
            for (int i = 0; i < snap.KnownInvokes.Length; i++)
            {
                string name = snap.KnownInvokes[i].Name;
                InvokeInfo pending = null;
                if (snap.PendingInvokes != null)
                    for (int p = 0; p < snap.PendingInvokes.Count && pending == null; p++)
                        if (snap.PendingInvokes[p] != null && snap.PendingInvokes[p].Name == name) pending = snap.PendingInvokes[p];
                try
                {
                    // A pending call whose delay is unknown keeps a live call of the same name,
                    // since nothing better is known about when it is due.
                    if (pending != null && pending.Delay <= 0f && mono.IsInvoking(name)) continue;
                    // Calls scheduled after the save go; calls pending at the save come back with
                    // the time they had left.
                    mono.CancelInvoke(name);
                    if (pending != null) mono.Invoke(name, Mathf.Max(0f, pending.Delay));
                }
                catch { }
            }
        }

        private static InvokeInfo[] GetKnownInvokes(Type type)
        {
            InvokeInfo[] known;
            if (KnownInvokeCache.TryGetValue(type, out known)) return known;
            Dictionary<string, float> found = new Dictionary<string, float>(StringComparer.Ordinal);
            for (Type t = type; t != null && IsGameType(t); t = t.BaseType)
            {
                MethodInfo[] methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                for (int i = 0; i < methods.Length; i++) ScanInvokes(methods[i], found);
            }
            known = new InvokeInfo[found.Count];
            int n = 0;
            foreach (KeyValuePair<string, float> pair in found)
                known[n++] = new InvokeInfo { Name = pair.Key, Delay = pair.Value };
            KnownInvokeCache[type] = known;
            return known;
        }

        /// <summary>
        /// Finds Invoke("Name", delay) calls in a method's IL: a string load, then either a float
        /// constant (the declared delay) or a short computation, then the call to
        /// MonoBehaviour.Invoke. A delay that is not a constant is recorded as 0 (unknown).
        /// </summary>
        private static void ScanInvokes(MethodInfo method, Dictionary<string, float> found)
        {
            byte[] il;
            try
            {
                MethodBody body = method.GetMethodBody();
                il = body != null ? body.GetILAsByteArray() : null;
            }
            catch { return; }
            if (il == null) return;
            Module module = method.Module;
            for (int i = 0; i + 5 < il.Length; i++)
            {
                // ldstr with a user-string token (table 0x70); the table byte check spares most
                // operand bytes that only look like the opcode a failed resolve.
                if (il[i] != 0x72 || il[i + 4] != 0x70) continue;
                string name;
                try { name = module.ResolveString(BitConverter.ToInt32(il, i + 1)); }
                catch { continue; }
                if (string.IsNullOrEmpty(name)) continue;
                int at = i + 5;
                float delay = 0f;
                bool constant = at + 5 <= il.Length && il[at] == 0x22; // ldc.r4
                if (constant) { delay = BitConverter.ToSingle(il, at + 1); at += 5; }
                int end = constant ? at + 1 : Math.Min(il.Length - 4, at + 12);
                for (int j = at; j < end && j + 5 <= il.Length; j++)
                {
                    // call or callvirt on a method definition, member reference or method spec.
                    if ((il[j] != 0x28 && il[j] != 0x6F) || (il[j + 4] != 0x06 && il[j + 4] != 0x0A && il[j + 4] != 0x2B)) continue;
                    MethodBase callee;
                    try { callee = module.ResolveMethod(BitConverter.ToInt32(il, j + 1)); }
                    catch { continue; }
                    if (callee == null || callee.Name != "Invoke" || callee.DeclaringType == null
                        || !typeof(MonoBehaviour).IsAssignableFrom(callee.DeclaringType)
                        || callee.GetParameters().Length != 2) continue;
                    float seen;
                    // A positive delay wins over an unknown one seen for the same name.
                    if (!found.TryGetValue(name, out seen) || seen <= 0f) found[name] = constant ? delay : 0f;
                    break;
                }
            }
        }

        private static FieldInfo[] GetEffectFields(Type type)
        {
            FieldInfo[] fields;
            if (EffectFieldCache.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> found = new List<FieldInfo>(2);
            FieldInfo[] refs = GetReferenceFields(type);
            for (int i = 0; i < refs.Length; i++)
            {
                Type ft = refs[i].FieldType;
                if (ft != typeof(GameObject) && ft != typeof(ParticleSystem) && ft != typeof(AudioSource)) continue;
                string name = refs[i].Name;
                for (int p = 0; p < EffectNameParts.Length; p++)
                    if (name.IndexOf(EffectNameParts[p], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found.Add(refs[i]);
                        break;
                    }
            }
            fields = found.ToArray();
            EffectFieldCache[type] = fields;
            return fields;
        }

        // ============================== filters ==============================

        /// <summary>
        /// True for the tool's stored templates and rebuild backups and anything below them.
        /// </summary>
        private bool IsTemplateClone(GameObject go)
        {
            if (go == null) return false;
            Transform root = go.transform.root;
            if (_templateHolder != null && root == _templateHolder.transform) return true;
            if (_rebuildHolder != null && root == _rebuildHolder.transform) return true;
            return root.name.StartsWith("[TAS template", StringComparison.Ordinal);
        }

        private bool IsUnderEnemy(Transform t)
        {
            if (_identifierType == null) return false;
            for (; t != null; t = t.parent)
                if (t.GetComponent(_identifierType) != null) return true;
            return false;
        }

        /// <summary>
        /// The tool's own objects (templates, backups, hosts named with "TAS", the plug-in's
        /// object) and the player's hierarchy.
        /// </summary>
        private bool IsToolOrPlayerObject(GameObject go)
        {
            if (go == null) return false;
            if (IsTemplateClone(go)) return true;
            Transform t = go.transform;
            string root = t.root.name;
            if (root.StartsWith("[TAS", StringComparison.Ordinal) || root.StartsWith("TAS ", StringComparison.Ordinal)
                || root.StartsWith("UKTAS", StringComparison.Ordinal) || root.StartsWith("ULTRAKILL_TAS", StringComparison.Ordinal))
                return true;
            if (_plugin != null && t.IsChildOf(_plugin.transform)) return true;
            Transform player = _bridge.PlayerTransform;
            return player != null && t.IsChildOf(player);
        }

        private static bool IsUnderCanvas(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return true;
            return false;
        }

        // ============================== type lookups ==============================

        private void ResolveWorldTypes()
        {
            _levelTypes.Clear();
            for (int i = 0; i < LevelTypeNames.Length && _levelTypes.Count < MaxLevelTypes; i++)
            {
                Type t = _bridge.FindType(LevelTypeNames[i]);
                if (t != null && !_levelTypes.Contains(t)) _levelTypes.Add(t);
            }
            _transientTypes.Clear();
            for (int i = 0; i < TransientTypeNames.Length; i++)
            {
                Type t = _bridge.FindType(TransientTypeNames[i]);
                if (t != null && !_transientTypes.Contains(t)) _transientTypes.Add(t);
            }
            // The level cache is refilled on the next capture with the new type list.
            _levelCacheScene = -1;
            ResolveRebuildTypes();
            // After the level types, since sequence types are also picked from them.
            ResolveSequenceTypes();
        }

        private void ResolveStaticFields()
        {
            _staticPlans.Clear();
            for (int i = 0; i < StaticFieldNames.Length; i++)
            {
                Type type = _bridge.FindType(StaticFieldNames[i][0]);
                if (type == null) continue;
                FieldInfo field = type.GetField(StaticFieldNames[i][1],
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || field.IsLiteral) continue;
                try
                {
                    FieldPlan plan = ClassifyField(field, true);
                    if (plan != null) _staticPlans.Add(plan);
                }
                catch { }
            }
        }

        // ============================== player rig ==============================

        /// <summary>
        /// What the rig holds beyond its scripts: the active flags of its objects, their colliders,
        /// particles, audio, and the animators of rig parts outside the player object.
        /// </summary>
        private sealed class RigState
        {
            public List<ActiveFlag> Active = new List<ActiveFlag>();
            public List<ColliderFlag> Colliders = new List<ColliderFlag>();
            public List<ParticleSnapshot> Particles = new List<ParticleSnapshot>();
            public List<AudioSnapshot> Audio = new List<AudioSnapshot>();
            public List<AnimatorState> Animators = new List<AnimatorState>();
        }

        /// <summary>
        /// The rig is the player object's hierarchy, plus the camera and the HUD when they live
        /// outside it. Scripts under a Canvas go to HudParts, the rest to PlayerParts; the movement
        /// script itself is held by the player state.
        /// </summary>
        private void CapturePlayerRig(Savestate state)
        {
            Component pc = _bridge.PlayerComponent;
            if (pc == null) return;
            List<GameObject> roots = new List<GameObject> { pc.gameObject };
            AddRigRoot(roots, _bridge.CameraController as Component);
            Type hudType = _bridge.FindType("HudController");
            if (hudType != null)
            {
                Object[] huds;
                try { huds = Object.FindObjectsOfType(hudType, true); } catch { huds = new Object[0]; }
                for (int i = 0; i < huds.Length; i++) AddRigRoot(roots, huds[i] as Component);
            }

            RigState rig = new RigState();
            int scripts = 0;
            for (int r = 0; r < roots.Count; r++)
            {
                GameObject root = roots[r];
                MonoBehaviour[] all = root.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    MonoBehaviour mb = all[i];
                    if (mb == null || (object)mb == (object)pc || !IsGameScript(mb.GetType())) continue;
                    if (scripts >= MaxRigScripts) { NoteCap("player rig scripts", MaxRigScripts); break; }
                    ComponentSnapshot snap = CaptureComponent(mb, FieldCap);
                    if (snap == null) continue;
                    (IsUnderCanvas(mb.transform) ? state.HudParts : state.PlayerParts).Add(snap);
                    scripts++;
                }
                Transform[] objects = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < objects.Length; i++)
                {
                    if (rig.Active.Count >= MaxRigActive) { NoteCap("player rig objects", MaxRigActive); break; }
                    rig.Active.Add(new ActiveFlag { Object = objects[i].gameObject, Active = objects[i].gameObject.activeSelf });
                }
                rig.Colliders.AddRange(CaptureColliders(root, MaxPlayerColliders - rig.Colliders.Count));
                CaptureParticles(root, MaxRigParticles, rig.Particles);
                AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < sources.Length && rig.Audio.Count < MaxRigAudio; i++)
                {
                    AudioSource src = sources[i];
                    rig.Audio.Add(new AudioSnapshot { Source = src, Playing = src.isPlaying, Time = src.time, Pitch = src.pitch, Volume = src.volume });
                }
                // The player object's own animators are part of the player state.
                if (r > 0) rig.Animators.AddRange(CaptureAnimators(root, MaxPlayerAnimators - rig.Animators.Count, true));
            }
            SetExt(state, "Rig", rig);
        }

        // A part joins the rig only when it is not already inside one of its roots.
        private void AddRigRoot(List<GameObject> roots, Component part)
        {
            if (part == null || IsTemplateClone(part.gameObject)) return;
            for (int i = 0; i < roots.Count; i++)
                if (part.transform.IsChildOf(roots[i].transform)) return;
            roots.Add(part.gameObject);
        }

        private void RestorePlayerRig(Savestate state)
        {
            RigState rig = GetExt<RigState>(state, "Rig");
            // Objects are switched on or off before the scripts are written, because OnEnable and
            // OnDisable may change their fields.
            if (rig != null)
                for (int i = 0; i < rig.Active.Count; i++)
                {
                    ActiveFlag flag = rig.Active[i];
                    if (flag.Object != null && flag.Object.activeSelf != flag.Active)
                    {
                        try { flag.Object.SetActive(flag.Active); } catch { }
                    }
                }
            RestoreBehaviours(state.PlayerParts);
            RestoreBehaviours(state.HudParts);
            if (rig == null) return;
            RestoreColliders(rig.Colliders);
            RestoreParticles(rig.Particles);
            RestoreAudio(rig.Audio);
            RestoreAnimators(rig.Animators);
        }

        // ============================== vitals ==============================

        /// <summary>
        /// Reads health, hard damage and stamina under the names the bridge uses, which replace the
        /// generic reads of CapturePlayer where the game has them.
        /// </summary>
        private void CaptureVitals(Savestate state)
        {
            PlayerState ps = state.Player;
            if (ps == null || !ps.HasPlayer) return;
            float health;
            float hardDamage;
            if (_bridge.TryGetHealth(out health, out hardDamage))
            {
                ps.Health = health;
                ps.HardDamage = hardDamage;
            }
            float stamina;
            if (_bridge.TryGetStamina(out stamina)) ps.Stamina = stamina;
        }

        private void RestoreVitals(Savestate state)
        {
            PlayerState ps = state.Player;
            if (ps == null || !ps.HasPlayer) return;
            Component pc = Resolve(ps.Movement);
            if (pc == null) return;
            // Written last among the player areas, so the vitals win over any field write before.
            SetMember(pc, PlayerHealthNames, ps.Health);
            SetMember(pc, AntiHpNames, ps.HardDamage);
            SetMember(pc, StaminaNames, ps.Stamina);
            SetMember(pc, DeadNames, ps.Dead);
        }

        /// <summary>
        /// A player that died after the save is brought back before the rest of the player is
        /// written: object on, dead flag off, health back. The rig and player restores then put
        /// back what the death switched off.
        /// </summary>
        private void RevivePlayerIfDead(Savestate state)
        {
            PlayerState ps = state.Player;
            if (ps == null || !ps.HasPlayer || ps.Dead) return;
            Component pc = Resolve(ps.Movement);
            if (pc == null) return;
            bool inactive = !pc.gameObject.activeSelf;
            if (!inactive && !ReadBool(pc, DeadNames, false)) return;
            if (inactive) pc.gameObject.SetActive(true);
            SetMember(pc, DeadNames, false);
            SetMember(pc, PlayerHealthNames, ps.Health > 0f ? ps.Health : 1f);
            Behaviour movement = pc as Behaviour;
            if (movement != null && !movement.enabled) movement.enabled = true;
            _plugin.LogInfo("Savestate load revived the player.");
        }

        /// <summary>
        /// Effect objects the player spawned after the save (slide sparks, trails and the like):
        /// handles that were empty at the save and hold an object now lose it, and the object goes.
        /// </summary>
        private void RestorePlayerEffects(Savestate state)
        {
            int cleared = 0;
            if (state.Player != null) cleared += ClearEmptyEffects(state.Player.Extra);
            for (int i = 0; i < state.PlayerParts.Count; i++) cleared += ClearEmptyEffects(state.PlayerParts[i]);
            if (cleared > 0) _plugin.LogInfo("Savestate cleared " + cleared + " player effect(s) started after the save.");
        }

        private static int ClearEmptyEffects(ComponentSnapshot snap)
        {
            if (snap == null || snap.EmptyEffects == null || !GameBridge.IsAlive(snap.Component)) return 0;
            Component owner = snap.Component;
            int cleared = 0;
            for (int i = 0; i < snap.EmptyEffects.Count; i++)
            {
                FieldInfo field = snap.EmptyEffects[i];
                try
                {
                    object value = field.GetValue(owner);
                    if (value == null) continue;
                    GameObject go = value as GameObject;
                    Component held = value as Component;
                    if (go == null && held != null) go = held.gameObject;
                    // Prefab assets have no valid scene and are never destroyed, nor is an object
                    // the owner itself sits in.
                    if (go != null && go.scene.IsValid() && !owner.transform.IsChildOf(go.transform)) Object.Destroy(go);
                    field.SetValue(owner, null);
                    cleared++;
                }
                catch { }
            }
            return cleared;
        }

        // ============================== level elements ==============================

        // Level scripts are searched once per scene; the search is the expensive part.
        private void RefreshLevelCache()
        {
            int scene = ActiveSceneHandle();
            if (scene == _levelCacheScene) return;
            _levelCacheScene = scene;
            _levelCache.Clear();
            HashSet<Component> seen = new HashSet<Component>();
            for (int t = 0; t < _levelTypes.Count; t++)
            {
                Object[] found;
                try { found = Object.FindObjectsOfType(_levelTypes[t], true); } catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || !c.gameObject.scene.IsValid() || IsTemplateClone(c.gameObject) || IsRebuildBackup(c)) continue;
                    if (_levelCache.Count >= MaxLevelElements)
                    {
                        NoteCap("map scripts", MaxLevelElements);
                        return;
                    }
                    if (seen.Add(c)) _levelCache.Add(c);
                }
            }
        }

        // An element for an object alone: active flag and pose.
        private static LevelElementState ObjectElement(GameObject go)
        {
            Transform t = go.transform;
            return new LevelElementState
            {
                Root = go,
                RootId = go.GetInstanceID(),
                Active = go.activeSelf,
                Parent = t.parent,
                Position = t.position,
                Rotation = t.rotation,
                Scale = t.localScale
            };
        }

        /// <summary>
        /// Level scripts with their object, body, animators and colliders; then the objects those
        /// scripts switch (their targets) and the animators below them.
        /// </summary>
        private void CaptureLevelElements(Savestate state)
        {
            EnsureRebuildScene();
            RefreshLevelCache();
            HashSet<GameObject> targets = new HashSet<GameObject>();
            HashSet<GameObject> roots = new HashSet<GameObject>();
            HashSet<Animator> animated = new HashSet<Animator>();
            for (int i = 0; i < _levelCache.Count; i++)
            {
                Component c = _levelCache[i];
                if (!GameBridge.IsAlive(c)) continue;
                try
                {
                    // Breakables and glass get an intact backup the first time they are seen.
                    TrackRebuildable(c);
                    GameObject go = c.gameObject;
                    LevelElementState element = ObjectElement(go);
                    element.Component = CaptureComponent(c, FieldCap);
                    Rigidbody body = go.GetComponent<Rigidbody>();
                    if (body != null) element.Body = CaptureBody(body);
                    element.Animators = CaptureAnimators(go, MaxElementAnimators, true);
                    for (int a = 0; a < element.Animators.Count; a++) animated.Add(element.Animators[a].Animator);
                    element.Colliders = CaptureColliders(go, MaxElementColliders);
                    state.LevelElements.Add(element);
                    roots.Add(go);
                    CollectTargetObjects(c, targets, 0);
                }
                catch (Exception ex) { state.Warnings.Add("map script " + c.GetType().Name + ": " + ex.Message); }
            }
            CaptureRebuilds(state, targets);

            int scanned = 0;
            foreach (GameObject target in targets)
            {
                if (target == null) continue;
                if (roots.Add(target)) state.LevelElements.Add(ObjectElement(target));
                if (state.LevelAnimators.Count >= MaxLevelAnimators || scanned >= MaxAnimatorTargetScan) continue;
                Animator[] found = target.GetComponentsInChildren<Animator>(true);
                scanned += found.Length;
                for (int a = 0, taken = 0; a < found.Length && taken < MaxAnimatorsPerTarget
                    && state.LevelAnimators.Count < MaxLevelAnimators; a++)
                {
                    if (!animated.Add(found[a]) || IsUnderEnemy(found[a].transform)) continue;
                    AnimatorState snap = CaptureAnimator(found[a], true);
                    if (snap == null) continue;
                    state.LevelAnimators.Add(snap);
                    taken++;
                }
            }
            if (state.LevelAnimators.Count >= MaxLevelAnimators) NoteCap("map animators", MaxLevelAnimators);
            if (scanned >= MaxAnimatorTargetScan) NoteCap("animators scanned below map targets", MaxAnimatorTargetScan);
        }

        /// <summary>
        /// Collects the GameObjects a script points at: its GameObject fields, arrays and lists of
        /// them, and those inside the game's own nested objects (event lists and the like) up to
        /// two levels down.
        /// </summary>
        private void CollectTargetObjects(object source, HashSet<GameObject> targets, int depth)
        {
            if (source == null || depth > 2) return;
            FieldInfo[] fields = GetTargetFields(source.GetType());
            for (int i = 0; i < fields.Length; i++)
            {
                object value;
                try { value = fields[i].GetValue(source); } catch { continue; }
                if (value == null) continue;
                GameObject go = value as GameObject;
                if (go != null) { AddTarget(go, targets); continue; }
                if (value is Object) continue;
                IEnumerable items = value as IEnumerable;
                if (items == null) { CollectTargetObjects(value, targets, depth + 1); continue; }
                foreach (object item in items)
                {
                    GameObject element = item as GameObject;
                    if (element != null) AddTarget(element, targets);
                    else if (item != null && !(item is Object)) CollectTargetObjects(item, targets, depth + 1);
                }
            }
        }

        private static FieldInfo[] GetTargetFields(Type type)
        {
            FieldInfo[] fields;
            if (TargetFieldCache.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> found = new List<FieldInfo>(4);
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                FieldInfo[] declared = t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                for (int i = 0; i < declared.Length; i++)
                    if (IsTargetType(declared[i].FieldType)) found.Add(declared[i]);
            }
            fields = found.ToArray();
            TargetFieldCache[type] = fields;
            return fields;
        }

        // GameObjects, the game's own plain classes and structs, and arrays or lists of either.
        private static bool IsTargetType(Type type)
        {
            if (type.IsArray) type = type.GetElementType();
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) type = type.GetGenericArguments()[0];
            if (type == typeof(GameObject)) return true;
            return !typeof(Object).IsAssignableFrom(type) && !type.IsPrimitive && !type.IsEnum
                && IsGameType(type) && IsDeepCandidate(type);
        }

        private void AddTarget(GameObject go, HashSet<GameObject> targets)
        {
            // Prefab assets have no valid scene; the player and the tool's objects are never
            // level targets.
            if (go == null || !go.scene.IsValid() || IsToolOrPlayerObject(go)) return;
            if (targets.Count >= MaxLevelTargets)
            {
                NoteCap("map target objects", MaxLevelTargets);
                return;
            }
            targets.Add(go);
        }

        private void RestoreLevelElements(Savestate state, ref int restored, ref int missing)
        {
            // Broken objects are rebuilt first, so the elements below land on the copies.
            RestoreRebuilds(state, ref restored);
            ResetSequences(state);
            for (int i = 0; i < state.LevelElements.Count; i++)
            {
                LevelElementState element = state.LevelElements[i];
                if (element == null) continue;
                bool retired = element.Root != null && _retired.Contains(element.Root);
                GameObject root = ResolveRebuiltElement(element);
                if (root == null)
                {
                    // An object retired on purpose by the rebuild pass is not missing.
                    if (!retired) missing++;
                    continue;
                }
                try
                {
                    if (root.activeSelf != element.Active) root.SetActive(element.Active);
                    Transform t = root.transform;
                    // A parent that was destroyed since is left alone; one that was none at the
                    // save puts the object back at the scene root.
                    bool hadParent = !ReferenceEquals(element.Parent, null);
                    if (hadParent ? element.Parent != null && t.parent != element.Parent : t.parent != null)
                        t.SetParent(hadParent ? element.Parent : null, true);
                    t.position = element.Position;
                    t.rotation = element.Rotation;
                    t.localScale = element.Scale;
                    RestoreBody(element.Body);
                    RestoreComponent(element.Component);
                    RestoreAnimators(element.Animators);
                    RestoreColliders(element.Colliders);
                    FinalizeRebuilt(root, element.Component);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Map object restore skipped for " + root.name + ": " + ex.Message); }
            }
            RestoreAnimators(state.LevelAnimators);
        }

        /// <summary>
        /// A sequence recorded as idle is stopped: its coroutines and pending calls end, and its
        /// saved fields (restored with the level elements) say where it stands.
        /// </summary>
        private static bool StopSequence(Component component)
        {
            MonoBehaviour mb = component as MonoBehaviour;
            if (mb == null) return false;
            try
            {
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                return true;
            }
            catch { return false; }
        }

        // ============================== scene objects ==============================

        /// <summary>
        /// Sequence objects, the rooms doors switch, and the transient hazards alive now (kept with
        /// the projectile roots, so the sweep on load leaves them).
        /// </summary>
        private void CaptureSceneObjects(Savestate state)
        {
            CaptureSequenceObjects(state);

            HashSet<GameObject> rooms = new HashSet<GameObject>();
            CollectDoorRooms(rooms);
            if (rooms.Count > 0)
            {
                HashSet<GameObject> known = new HashSet<GameObject>();
                for (int i = 0; i < state.LevelElements.Count; i++) known.Add(state.LevelElements[i].Root);
                foreach (GameObject room in rooms)
                    if (room != null && known.Add(room)) state.LevelElements.Add(ObjectElement(room));
            }

            for (int t = 0; t < _transientTypes.Count; t++)
            {
                Object[] found;
                try { found = Object.FindObjectsOfType(_transientTypes[t]); } catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || IsTemplateClone(c.gameObject)) continue;
                    if (state.ProjectileIds.Add(c.gameObject.GetInstanceID())) state.ProjectileRoots.Add(c.gameObject);
                }
            }
        }

        /// <summary>
        /// Destroys active transient hazards (shockwaves, mines, beams...) that the snapshot does
        /// not hold, as CleanupOrphans does for projectiles.
        /// </summary>
        private void SweepSpawnedObjects(Savestate state)
        {
            HashSet<GameObject> saved = new HashSet<GameObject>(state.ProjectileRoots);
            HashSet<int> processed = new HashSet<int>();
            Transform player = _bridge.PlayerTransform;
            int swept = 0;
            for (int t = 0; t < _transientTypes.Count; t++)
            {
                Object[] found;
                try { found = Object.FindObjectsOfType(_transientTypes[t]); } catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null) continue;
                    GameObject root = c.gameObject;
                    int id = root.GetInstanceID();
                    if (saved.Contains(root) || state.ProjectileIds.Contains(id) || !processed.Add(id)) continue;
                    if (!root.scene.IsValid() || IsTemplateClone(root)) continue;
                    if (player != null && root.transform.IsChildOf(player)) continue;
                    Object.Destroy(root);
                    swept++;
                }
            }
            if (swept > 0) _plugin.LogInfo("Savestate removed " + swept + " hazard object(s) spawned after the save.");
        }

        /// <summary>
        /// Destroys enemies that did not exist at the save: every enemy alive or inactive then is
        /// in EnemyRoots.
        /// </summary>
        private void CleanupEnemyOrphans(Savestate state)
        {
            if (_identifierType == null) return;
            HashSet<GameObject> saved = new HashSet<GameObject>(state.EnemyRoots);
            Object[] found = Object.FindObjectsOfType(_identifierType, true);
            int removed = 0;
            for (int i = 0; i < found.Length; i++)
            {
                Component c = found[i] as Component;
                if (c == null) continue;
                GameObject root = c.gameObject;
                if (saved.Contains(root) || !root.scene.IsValid() || IsToolOrPlayerObject(root)) continue;
                Object.Destroy(root);
                removed++;
            }
            if (removed > 0) _plugin.LogInfo("Savestate removed " + removed + " enemy object(s) spawned after the save.");
        }

        // ============================== loose scripts and statics ==============================

        private void CaptureExtraComponents(Savestate state)
        {
            for (int t = 0; t < _extraTypes.Count; t++)
            {
                Object[] found;
                try { found = Object.FindObjectsOfType(_extraTypes[t], true); } catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || !c.gameObject.scene.IsValid() || IsTemplateClone(c.gameObject)) continue;
                    try
                    {
                        ComponentSnapshot snap = CaptureComponent(c, FieldCap);
                        if (snap != null) state.ExtraComponents.Add(snap);
                    }
                    catch (Exception ex) { state.Warnings.Add(c.GetType().Name + ": " + ex.Message); }
                }
            }
        }

        private void RestoreExtraComponents(Savestate state, ref int restored, ref int missing)
        {
            for (int i = 0; i < state.ExtraComponents.Count; i++)
            {
                ComponentSnapshot snap = state.ExtraComponents[i];
                if (snap == null) continue;
                if (Resolve(snap.Component) == null) { missing++; continue; }
                try { RestoreComponent(snap); restored++; }
                catch (Exception ex) { _plugin.LogWarning("Loose script restore skipped: " + ex.Message); }
            }
        }

        private void CaptureStaticFields(Savestate state)
        {
            DeepContext context = null;
            for (int i = 0; i < _staticPlans.Count; i++)
            {
                FieldPlan plan = _staticPlans[i];
                try
                {
                    FieldState field = CaptureField(plan, null, plan.Field.GetValue(null), ref context);
                    if (field != null) state.StaticFields.Add(field);
                }
                catch (Exception ex) { state.Warnings.Add("static " + plan.Field.DeclaringType.Name + "." + plan.Field.Name + ": " + ex.Message); }
            }
        }

        private void RestoreStaticFields(Savestate state)
        {
            // ApplyFields needs an owner object, so the static fields are applied one by one.
            RestoredNodes.Clear();
            for (int i = 0; i < state.StaticFields.Count; i++)
            {
                try { ApplyField(null, state.StaticFields[i]); }
                catch (Exception ex) { _plugin.LogWarning("Static field " + state.StaticFields[i].Name + " not restored: " + ex.Message); }
            }
            RestoredNodes.Clear();
        }

        // ============================== timing ==============================

        /// <summary>
        /// Puts back the game's hitstop (timer, virtual stops, pitch, parry flash), the clock's
        /// pending hitstop tick and the time scale (a stopped one only with held stops). True only when saved stops are holding the game
        /// again; otherwise Restore resets the hitstop instead.
        /// </summary>
        private bool RestoreHitstop(Savestate state)
        {
            TimingState ts = GetExt<TimingState>(state, "Timing");
            if (ts == null) return false;
            bool holding = false;
            try { holding = TimeControllerHitstopPatch.Restore(ts.Hitstop); }
            catch (Exception ex) { _plugin.LogWarning("Hitstop restore skipped: " + ex.Message); }
            TimeController clock = _plugin.Clock;
            if (clock != null && ts.HasAccumulator) clock.RestoreHitstopTick(ts.HitstopTickPending, ts.HitstopTickSeconds);
            // A stopped scale (0) only comes back with the stops that will end it; any other saved
            // scale comes back as it was, whatever stop or slow-down runs now.
            if (holding || ts.TimeScale > 0f) Time.timeScale = ts.TimeScale;
            return holding;
        }

        /// <summary>
        /// Runs after everything else, the hitstop reset included, so the saved carry between
        /// render time and fixed steps is what the next tick starts from: the clock's meter is
        /// set, and an alignment frame moves the game's own carry back. A start aligns the phase
        /// itself, so the states it restores (the align guard, a load_state start) keep it.
        /// </summary>
        private void ApplySavedPhysicsPhase(Savestate state)
        {
            TimingState ts = GetExt<TimingState>(state, "Timing");
            TimeController clock = _plugin.Clock;
            if (ts == null || !ts.HasAccumulator || clock == null) return;
            clock.RestorePhysicsAccumulator(ts.PhysicsAccumulator);
            if (clock.Active && _plugin.Engine.Mode != EngineMode.Starting) clock.QueueFixedStepAlign(ts.GameCarry);
        }

        // ============================== animators, colliders, particles, audio ==============================

        // The object's own animator first, else the first one below it.
        private static Animator FindAnimator(GameObject root)
        {
            if (root == null) return null;
            Animator own = root.GetComponent<Animator>();
            if (own != null) return own;
            Animator[] all = root.GetComponentsInChildren<Animator>(true);
            return all.Length > 0 ? all[0] : null;
        }

        private static List<AnimatorState> CaptureAnimatorsExcept(GameObject root, int max, Animator except)
        {
            List<AnimatorState> result = new List<AnimatorState>();
            if (root == null) return result;
            Animator[] all = root.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == except) continue;
                if (result.Count >= max) { NoteCap("animators per enemy", max); break; }
                AnimatorState snap = CaptureAnimator(all[i], true);
                if (snap != null) result.Add(snap);
            }
            return result;
        }

        private static List<ColliderFlag> CaptureColliders(GameObject root, int max)
        {
            List<ColliderFlag> result = new List<ColliderFlag>();
            if (root == null || max <= 0) return result;
            Collider[] all = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (result.Count >= max) { NoteCap("colliders per object", max); break; }
                if (all[i] != null) result.Add(new ColliderFlag { Collider = all[i], Enabled = all[i].enabled });
            }
            return result;
        }

        private static void RestoreColliders(List<ColliderFlag> colliders)
        {
            if (colliders == null) return;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i].Collider;
                if (c != null && c.enabled != colliders[i].Enabled)
                {
                    try { c.enabled = colliders[i].Enabled; } catch { }
                }
            }
        }

        // Adds to the list until it holds max entries in all.
        private static void CaptureParticles(GameObject root, int max, List<ParticleSnapshot> into)
        {
            if (root == null) return;
            ParticleSystem[] all = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (into.Count >= max) { NoteCap("particle systems per object", max); break; }
                ParticleSystem system = all[i];
                into.Add(new ParticleSnapshot { System = system, Playing = system.isPlaying, Paused = system.isPaused, Time = system.time });
            }
        }

        /// <summary>
        /// A system playing at the save but not now is restarted, and a young one is simulated up
        /// to its saved time; one idle at the save is stopped and cleared.
        /// </summary>
        private static void RestoreParticles(List<ParticleSnapshot> particles)
        {
            if (particles == null) return;
            for (int i = 0; i < particles.Count; i++)
            {
                ParticleSnapshot p = particles[i];
                ParticleSystem system = p.System;
                if (system == null) continue;
                try
                {
                    if (p.Playing)
                    {
                        if (system.isPlaying) continue;
                        if (p.Time > 0f && p.Time <= MaxParticleResimulate) system.Simulate(p.Time, false, true);
                        system.Play(false);
                    }
                    else if (p.Paused)
                    {
                        if (!system.isPaused) system.Pause(false);
                    }
                    else if (system.isPlaying || system.isPaused)
                    {
                        system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                catch { }
            }
        }

        private static void RestoreAudio(List<AudioSnapshot> sources)
        {
            if (sources == null) return;
            for (int i = 0; i < sources.Count; i++)
            {
                AudioSnapshot s = sources[i];
                AudioSource src = s.Source;
                if (src == null) continue;
                try
                {
                    src.pitch = s.Pitch;
                    src.volume = s.Volume;
                    if (s.Playing)
                    {
                        if (src.clip == null) continue;
                        if (!src.isPlaying) src.Play();
                        if (s.Time < src.clip.length) src.time = s.Time;
                    }
                    else if (src.isPlaying) src.Stop();
                }
                catch { }
            }
        }

        // ============================== doors ==============================

        /// <summary>
        /// The door script whole, and each direct child of the door (its moving leaves) with its
        /// local pose and its first game script.
        /// </summary>
        private void CaptureDoorExtras(DoorState ds, Component door)
        {
            ds.Generic = CaptureComponent(door, FieldCap);
            Transform t = door.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                DoorPart part = new DoorPart { Component = child, LocalPosition = child.localPosition, LocalRotation = child.localRotation };
                MonoBehaviour[] scripts = child.GetComponents<MonoBehaviour>();
                for (int s = 0; s < scripts.Length; s++)
                {
                    if (scripts[s] == null || !IsGameScript(scripts[s].GetType()) || scripts[s].GetType() == door.GetType()) continue;
                    part.Snapshot = CaptureComponent(scripts[s], FieldCap);
                    break;
                }
                ds.Parts.Add(part);
            }
        }

        private void RestoreDoorExtras(DoorState ds)
        {
            RestoreComponent(ds.Generic);
            for (int i = 0; i < ds.Parts.Count; i++)
            {
                DoorPart part = ds.Parts[i];
                Component c = Resolve(part.Component);
                if (c == null) continue;
                c.transform.localPosition = part.LocalPosition;
                c.transform.localRotation = part.LocalRotation;
                RestoreComponent(part.Snapshot);
            }
        }

        private void CaptureDoorVisuals(DoorState ds, Component door)
        {
            GameObject root = door.gameObject;
            ds.RootAnimators = CaptureAnimators(root, MaxElementAnimators, true);
            ds.RootColliders = CaptureColliders(root, MaxElementColliders);
            ds.RootBehaviours = new List<BehaviourFlag>();
            Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
            for (int i = 0; i < behaviours.Length && ds.RootBehaviours.Count < MaxElementColliders; i++)
                if (behaviours[i] != null && (object)behaviours[i] != (object)door)
                    ds.RootBehaviours.Add(new BehaviourFlag { Behaviour = behaviours[i], Enabled = behaviours[i].enabled });
            Light openLight = GetReference<Light>(door, "openLight");
            if (openLight != null)
            {
                ds.HasLightColor = true;
                ds.LightColor = openLight.color;
            }
        }

        private void RestoreDoorVisuals(DoorState ds, Component door)
        {
            RestoreAnimators(ds.RootAnimators);
            RestoreColliders(ds.RootColliders);
            if (ds.RootBehaviours != null)
                for (int i = 0; i < ds.RootBehaviours.Count; i++)
                {
                    BehaviourFlag flag = ds.RootBehaviours[i];
                    if (flag.Behaviour != null && flag.Behaviour.enabled != flag.Enabled)
                    {
                        try { flag.Behaviour.enabled = flag.Enabled; } catch { }
                    }
                }
            if (ds.HasLightColor)
            {
                Light openLight = GetReference<Light>(door, "openLight");
                if (openLight != null) openLight.color = ds.LightColor;
            }
        }

        // ============================== enemy children and rebuild ==============================

        private List<EnemyChildState> CaptureEnemyChildren(GameObject root)
        {
            List<EnemyChildState> list = new List<EnemyChildState>();
            Transform rootTransform = root.transform;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null || t == rootTransform) continue;
                if (list.Count >= MaxEnemyChildObjects) { NoteCap("child objects per enemy", MaxEnemyChildObjects); break; }
                list.Add(new EnemyChildState
                {
                    Path = EnemyPath(rootTransform, t),
                    Name = t.name,
                    ActiveSelf = t.gameObject.activeSelf,
                    LocalPosition = t.localPosition,
                    LocalRotation = t.localRotation,
                    LocalScale = t.localScale
                });
            }
            return list;
        }

        private List<EnemyChildCollider> CaptureEnemyColliders(GameObject root)
        {
            List<EnemyChildCollider> list = new List<EnemyChildCollider>();
            Collider[] all = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Collider c = all[i];
                if (c == null) continue;
                if (list.Count >= MaxCollidersPerEnemy) { NoteCap("colliders per enemy", MaxCollidersPerEnemy); break; }
                list.Add(new EnemyChildCollider
                {
                    Path = EnemyPath(root.transform, c.transform),
                    Index = Array.IndexOf(c.GetComponents<Collider>(), c),
                    TypeName = c.GetType().Name,
                    Enabled = c.enabled
                });
            }
            return list;
        }

        private List<EnemyChildRenderer> CaptureEnemyRenderers(GameObject root)
        {
            List<EnemyChildRenderer> list = new List<EnemyChildRenderer>();
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null) continue;
                if (list.Count >= MaxEnemyChildObjects) { NoteCap("renderers per enemy", MaxEnemyChildObjects); break; }
                list.Add(new EnemyChildRenderer
                {
                    Path = EnemyPath(root.transform, r.transform),
                    Index = Array.IndexOf(r.GetComponents<Renderer>(), r),
                    Enabled = r.enabled
                });
            }
            return list;
        }

        /// <summary>
        /// Children still in place get their active flag and local pose back. A child that is gone
        /// (or whose slot now holds another name, because an earlier sibling went) is copied from
        /// the enemy's template into its old sibling slot.
        /// </summary>
        private void RestoreEnemyChildren(EnemyExtraState extra, GameObject root)
        {
            if (extra.Children == null) return;
            Transform rootTransform = root.transform;
            for (int i = 0; i < extra.Children.Count; i++)
            {
                EnemyChildState child = extra.Children[i];
                Transform t = ResolveEnemyPath(rootTransform, child.Path);
                if (t == null || t.name != child.Name)
                {
                    Transform copy = RebuildEnemyChild(extra, rootTransform, child);
                    int slash = child.Path.LastIndexOf('/');
                    int index;
                    if (copy != null && int.TryParse(child.Path.Substring(slash + 1), out index))
                    {
                        try { copy.SetSiblingIndex(index); } catch { }
                    }
                    continue;
                }
                if (t.gameObject.activeSelf != child.ActiveSelf) t.gameObject.SetActive(child.ActiveSelf);
                t.localPosition = child.LocalPosition;
                t.localRotation = child.LocalRotation;
                t.localScale = child.LocalScale;
            }
        }

        private static void RestoreEnemyChildColliders(List<EnemyChildCollider> colliders, Transform root)
        {
            if (colliders == null) return;
            for (int i = 0; i < colliders.Count; i++)
            {
                EnemyChildCollider saved = colliders[i];
                Transform t = ResolveEnemyPath(root, saved.Path);
                if (t == null) continue;
                Collider[] live = t.GetComponents<Collider>();
                if (saved.Index < 0 || saved.Index >= live.Length || live[saved.Index].GetType().Name != saved.TypeName) continue;
                if (live[saved.Index].enabled != saved.Enabled) live[saved.Index].enabled = saved.Enabled;
            }
        }

        private static void RestoreEnemyChildRenderers(List<EnemyChildRenderer> renderers, Transform root)
        {
            if (renderers == null) return;
            for (int i = 0; i < renderers.Count; i++)
            {
                EnemyChildRenderer saved = renderers[i];
                Transform t = ResolveEnemyPath(root, saved.Path);
                if (t == null) continue;
                Renderer[] live = t.GetComponents<Renderer>();
                if (saved.Index < 0 || saved.Index >= live.Length) continue;
                if (live[saved.Index].enabled != saved.Enabled) live[saved.Index].enabled = saved.Enabled;
            }
        }

        /// <summary>
        /// Brings back an enemy destroyed since the save from its template: placed, filled with the
        /// saved state before and after it wakes, and once more after its Start. The state then
        /// points at the copy, so later loads of it restore the copy directly.
        /// </summary>
        private GameObject RebuildEnemy(Savestate state, EnemyExtraState extra)
        {
            if (!extra.HasTemplate || extra.Template == null) return null;
            EnemyState saved = null;
            for (int i = 0; i < state.Enemies.Count && saved == null; i++)
                if (state.Enemies[i] != null && ReferenceEquals(state.Enemies[i].Identifier, extra.Identifier)) saved = state.Enemies[i];
            if (saved == null || ReferenceEquals(extra.Identifier, null)) return null;

            GameObject go;
            try { go = Object.Instantiate(extra.Template); }
            catch (Exception ex)
            {
                _plugin.LogWarning("Enemy rebuild failed for " + extra.DisplayName + ": " + ex.Message);
                return null;
            }
            go.name = extra.DisplayName;
            go.transform.position = saved.Position;
            go.transform.rotation = saved.Rotation;
            Component id = go.GetComponent(extra.Identifier.GetType());
            if (id == null)
            {
                Object.Destroy(go);
                return null;
            }
            ApplyEnemyCore(saved, id);
            go.SetActive(saved.ActiveSelf);
            ApplyEnemyCore(saved, id);

            // The behaviour snapshots move to the copy's scripts of the same type, in order.
            if (saved.Behaviours != null)
            {
                MonoBehaviour[] live = go.GetComponentsInChildren<MonoBehaviour>(true);
                Dictionary<Type, int> taken = new Dictionary<Type, int>();
                for (int i = 0; i < saved.Behaviours.Count; i++)
                {
                    ComponentSnapshot snap = saved.Behaviours[i];
                    if (snap == null || ReferenceEquals(snap.Component, null)) continue;
                    Type type = snap.Component.GetType();
                    int skip;
                    taken.TryGetValue(type, out skip);
                    taken[type] = skip + 1;
                    for (int j = 0; j < live.Length; j++)
                        if (live[j] != null && live[j].GetType() == type && skip-- == 0) { snap.Component = live[j]; break; }
                }
                RestoreBehaviours(saved.Behaviours);
            }
            Animator animator = FindAnimator(go);
            ApplyAnimatorSnapshot(animator, saved.Animator);
            if (saved.Animator != null && animator != null) saved.Animator.Animator = animator;
            Rigidbody body = go.GetComponent<Rigidbody>();
            RestoreBodyOn(saved.Body, body);
            if (saved.Body != null && body != null) saved.Body.Body = body;

            try
            {
                RespawnFinalizer finalizer = go.AddComponent<RespawnFinalizer>();
                // Start runs after this pass and may reset what was written, so the identifier and
                // the scripts get their saved values once more after it.
                finalizer.Reapply = () =>
                {
                    if (id == null) return;
                    ApplyEnemyCore(saved, id);
                    RestoreBehaviours(saved.Behaviours);
                };
            }
            catch { }

            saved.Identifier = id;
            saved.Root = go;
            extra.Identifier = id;
            extra.Root = go;
            state.EnemyRoots.Add(go);
            return go;
        }

        // The identifier's own state, as RestoreEnemies writes it.
        private void ApplyEnemyCore(EnemyState saved, Component id)
        {
            ApplyFields(id, saved.Fields);
            if (saved.HasHealth) SetMember(id, HealthNames, saved.Health);
            SetMember(id, DeadNames, saved.Dead);
            SetMember(id, BleedNames, saved.Bleed);
            ApplyReferences(id, saved.References);
            RestoreListRefs(id, saved.ListRefs);
        }

        // ============================== weapons ==============================

        /// <summary>
        /// Only the fields named in WeaponFieldNames are kept, references included (the current
        /// weapon object, for one).
        /// </summary>
        private void AddWeaponComponent(WeaponModuleState module, Component component)
        {
            if (component == null) return;
            WeaponPartState part = new WeaponPartState
            {
                Component = component,
                TypeName = component.GetType().Name,
                Named = new List<FieldState>(WeaponFieldNames.Length)
            };
            DeepContext context = null;
            for (int i = 0; i < WeaponFieldNames.Length; i++)
            {
                FieldInfo field = NamedField(component.GetType(), WeaponFieldNames[i]);
                if (field == null) continue;
                try
                {
                    FieldPlan plan = ClassifyField(field, true);
                    if (plan == null) continue;
                    FieldState state = CaptureField(plan, component, field.GetValue(component), ref context);
                    if (state != null) part.Named.Add(state);
                }
                catch { }
            }
            module.Parts.Add(part);
        }

        private Component FindWeaponComponent(string typeName)
        {
            Type type = _bridge.FindType(typeName);
            if (type == null) return null;
            Object[] found;
            try { found = Object.FindObjectsOfType(type, true); } catch { return null; }
            for (int i = 0; i < found.Length; i++)
            {
                Component c = found[i] as Component;
                if (c != null && !IsTemplateClone(c.gameObject)) return c;
            }
            return null;
        }

        // ============================== gasoline ==============================

        private void CaptureGasolineStains(Savestate state, World2ModuleState module)
        {
            Type type = _bridge.FindType(GasolineStainTypeName);
            if (type == null) return;
            Object[] found = Object.FindObjectsOfType(type, true);
            for (int i = 0; i < found.Length; i++)
            {
                Component stain = found[i] as Component;
                if (stain == null || !stain.gameObject.scene.IsValid() || IsTemplateClone(stain.gameObject)) continue;
                if (module.Gasoline.Count >= MaxGasolineStains) { NoteCap("gasoline stains", MaxGasolineStains); break; }
                GameObject root = stain.gameObject;
                Transform t = root.transform;
                Renderer renderer = root.GetComponent<Renderer>();
                GasolineStainState gs = new GasolineStainState
                {
                    Stain = stain,
                    Root = root,
                    RootName = CleanObjectName(root.name),
                    Parent = t.parent,
                    Position = t.position,
                    Rotation = t.rotation,
                    Scale = t.localScale,
                    ActiveSelf = root.activeSelf,
                    RendererEnabled = renderer == null || renderer.enabled,
                    Fields = CaptureFields(stain, FieldCap),
                    Template = GetOrCreateTemplate(stain, root)
                };
                gs.HasTemplate = gs.Template != null;
                module.Gasoline.Add(gs);
            }
        }

        /// <summary>
        /// Stains laid after the save go; saved stains are put back, and ones gone since are copied
        /// from their template.
        /// </summary>
        private void RestoreGasolineStains(World2ModuleState module, ref int restored, ref int missing)
        {
            Type type = _bridge.FindType(GasolineStainTypeName);
            if (type == null) return;
            HashSet<GameObject> saved = new HashSet<GameObject>();
            for (int i = 0; i < module.Gasoline.Count; i++)
                if (module.Gasoline[i].Root != null) saved.Add(module.Gasoline[i].Root);
            Object[] found = Object.FindObjectsOfType(type, true);
            for (int i = 0; i < found.Length; i++)
            {
                Component c = found[i] as Component;
                if (c == null || saved.Contains(c.gameObject) || !c.gameObject.scene.IsValid() || IsTemplateClone(c.gameObject)) continue;
                Object.Destroy(c.gameObject);
            }

            for (int i = 0; i < module.Gasoline.Count; i++)
            {
                GasolineStainState gs = module.Gasoline[i];
                Component stain = Resolve(gs.Stain);
                if (stain == null)
                {
                    if (!gs.HasTemplate || gs.Template == null) { missing++; continue; }
                    GameObject copy = Object.Instantiate(gs.Template);
                    copy.name = gs.RootName;
                    stain = copy.GetComponent(type);
                    if (stain == null) { Object.Destroy(copy); missing++; continue; }
                    gs.Stain = stain;
                    gs.Root = copy;
                }
                try
                {
                    Transform t = stain.transform;
                    if (gs.Parent != null && t.parent != gs.Parent) t.SetParent(gs.Parent, true);
                    t.position = gs.Position;
                    t.rotation = gs.Rotation;
                    t.localScale = gs.Scale;
                    if (stain.gameObject.activeSelf != gs.ActiveSelf) stain.gameObject.SetActive(gs.ActiveSelf);
                    Renderer renderer = stain.GetComponent<Renderer>();
                    if (renderer != null) renderer.enabled = gs.RendererEnabled;
                    ApplyFields(stain, gs.Fields);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Gasoline stain restore skipped: " + ex.Message); }
            }
        }
    }
}
