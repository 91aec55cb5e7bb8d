/*
 * Snapshots the fields of game scripts and writes them back later. BuildPlan sorts each type into
 * a TypePlan kind. ClassifyField and BuildFieldPlans turn fields into cached FieldPlans, and some
 * of these mark time values that must be shifted. CaptureFields reads one script into FieldStates
 * and walks collections and plain objects through CaptureDeep into DeepValue trees. One
 * DeepContext per script counts nodes and maps each reference object to a single node, so cycles
 * and shared objects survive. ApplyFields replays the states; RestoreDeep rebuilds the trees,
 * refilling existing instances where it can, and RestoredNodes maps each node to one instance for
 * the length of a single ApplyFields call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine;

namespace UltrakillTAS {
    public sealed partial class SaveStateManager {
        /// <summary>
        /// Fills plan.Kind and any sub-plans from the first test that matches, so the order of the
        /// checks decides the outcome. Returns that set no kind leave the plan as it came in, and
        /// callers read that as unsupported through their Kind checks.
        /// </summary>
        private static void BuildPlan(TypePlan plan) {
            Type type = plan.Type;

            // Timer stamp types are tested before the scalar test so they get their own kinds,
            // which store only the stamp's time field and shift it on restore.
            if (IsTimeSince(type)) { plan.Kind = PlanKind.TimeSince; return; }
            if (IsUnscaledTimeSince(type)) { plan.Kind = PlanKind.UnscaledTimeSince; return; }
            if (IsSupportedScalar(type) || IsShallowStruct(type)) { plan.Kind = PlanKind.Scalar; return; }
            // Any UnityEngine.Object subclass is held by reference and never copied field by
            // field; CaptureDeep only checks that it is still alive.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) { plan.Kind = PlanKind.UnityRef; return; }
            if (type == typeof(AnimationCurve)) { plan.Kind = PlanKind.Curve; return; }
            // Pointers, by-ref types, open generics and native types get no kind, which also makes
            // every array, collection or nullable built on them unsupported.
            if (type.IsPointer || type.IsByRef || type.ContainsGenericParameters || IsNativeType(type)) { return; }

            if (type.IsArray) {
                // Only one-dimensional arrays are planned, and only when the element type is
                // supported: int[] becomes Array with a Scalar element, while int[,] stays
                // unsupported.
                if (type.GetArrayRank() != 1) { return; }
                TypePlan element = PlanFor(type.GetElementType());
                if (element.Kind == PlanKind.Unsupported) { return; }
                plan.ElementType = type.GetElementType();
                plan.Element = element;
                plan.Kind = PlanKind.Array;
                return;
            }

            if (type.IsGenericType) {
                Type definition = type.GetGenericTypeDefinition();
                Type[] args = type.GetGenericArguments();
                // A boxed Nullable<T> is either a boxed T or null, so the plan simply reuses T's
                // plan as its element.
                if (definition == typeof(Nullable<>)) {
                    TypePlan inner = PlanFor(args[0]);
                    if (inner.Kind == PlanKind.Unsupported) { return; }
                    plan.Element = inner;
                    plan.ElementType = args[0];
                    plan.Kind = PlanKind.Nullable;
                    return;
                }

                // Matches only these five exact generic definitions; any other generic type falls
                // through to the plain-object test below.
                PlanKind generic = definition == typeof(List<>) ? PlanKind.List
                    : definition == typeof(HashSet<>) ? PlanKind.HashSet
                    : definition == typeof(Queue<>) ? PlanKind.Queue
                    : definition == typeof(Stack<>) ? PlanKind.Stack
                    : definition == typeof(Dictionary<,>) ? PlanKind.Dictionary
                    : PlanKind.Unsupported;
                if (generic != PlanKind.Unsupported) {
                    // The first generic argument is the element type, or the key type for a
                    // dictionary, whose second argument also needs a supported value plan.
                    TypePlan element = PlanFor(args[0]);
                    if (element.Kind == PlanKind.Unsupported) { return; }
                    if (generic == PlanKind.Dictionary) {
                        TypePlan value = PlanFor(args[1]);
                        if (value.Kind == PlanKind.Unsupported) { return; }
                        plan.Value = value;
                    }
                    plan.Element = element;
                    plan.ElementType = args[0];
                    // List restores go through IList and dictionaries through IDictionary.
                    // HashSet, Queue and Stack can only be cleared and refilled through these
                    // reflected methods, so they become unsupported when either method is missing.
                    plan.Clear = type.GetMethod("Clear", Type.EmptyTypes);
                    switch (generic) {
                        case PlanKind.List: plan.AddRange = type.GetMethod("AddRange"); break;
                        case PlanKind.HashSet: plan.Add = type.GetMethod("Add", new Type[] { args[0] }); break;
                        case PlanKind.Queue: plan.Add = type.GetMethod("Enqueue", new Type[] { args[0] }); break;
                        case PlanKind.Stack: plan.Add = type.GetMethod("Push", new Type[] { args[0] }); break;
                    }
                    if ((generic == PlanKind.HashSet || generic == PlanKind.Queue || generic == PlanKind.Stack)
                        && (plan.Clear == null || plan.Add == null)) { return; }
                    plan.Kind = generic;
                    return;
                }
            }

            // A plain object is deep-copied only when it passes IsDeepCandidate and has at least
            // one capturable field; a class that holds only constants stays unsupported.
            if (!IsDeepCandidate(type)) { return; }
            plan.Kind = PlanKind.Object;
            FieldPlan[] resolved = BuildFieldPlans(type, false);
            if (resolved == null || resolved.Length == 0) { plan.Kind = PlanKind.Unsupported; return; }
            plan.Fields = resolved;
        }

        /// <summary>
        /// Walks from type up its base chain and stops before object, ValueType and the Unity base
        /// classes, so engine-side fields are never read. topLevel is true for the scripts
        /// themselves. Nested objects (topLevel false) stop at the first base that is not a game
        /// type and allow Unity references, which top-level fields do not.
        /// </summary>
        private static FieldPlan[] BuildFieldPlans(Type type, bool topLevel) {
            List<FieldPlan> slots = new List<FieldPlan>(16);
            for (Type ancestor = type;
                ancestor != null && ancestor != typeof(object) && ancestor != typeof(ValueType)
                && ancestor != typeof(MonoBehaviour) && ancestor != typeof(Behaviour) && ancestor != typeof(Component)
                && ancestor != typeof(UnityEngine.Object) && ancestor != typeof(ScriptableObject);
                ancestor = ancestor.BaseType) {
                if (!topLevel && ancestor != type && !IsGameType(ancestor)) { break; }
                // DeclaredOnly lets each ancestor contribute its own fields exactly once,
                // including private ones that a GetFields call on the derived type would not
                // return.
                FieldInfo[] fields = ancestor.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++) {
                    FieldInfo field = fields[i];
                    // A field that throws while being classified is skipped on its own without
                    // dropping the rest of the type.
                    try {
                        if (field.IsLiteral) { continue; }
                        // A nested class that holds a native-typed field returns null, which makes
                        // BuildPlan mark the whole class unsupported. Structs are exempt here;
                        // their native fields simply get no slot.
                        if (!topLevel && !type.IsValueType && IsNativeType(field.FieldType)) { return null; }
                        FieldPlan slot = ClassifyField(field, !topLevel);
                        if (slot != null) { slots.Add(slot); }
                    } catch { }
                }
            }
            return slots.ToArray();
        }

        /// <summary>
        /// Lists the kinds whose restore writes into the existing instance rather than replacing
        /// the field. A readonly field of such a kind can still be restored. Value-type objects are
        /// excluded because reading a struct field yields a copy, and filling that copy would
        /// change nothing.
        /// </summary>
        private static bool IsFilledInPlace(TypePlan plan) {
            switch (plan.Kind) {
                case PlanKind.List:
                case PlanKind.Queue:
                case PlanKind.Stack:
                case PlanKind.HashSet:
                case PlanKind.Array:
                case PlanKind.Dictionary:
                case PlanKind.Curve:
                    return true;
                case PlanKind.Object:
                    return !plan.Type.IsValueType;
            }
            return false;
        }

        /// <summary>
        /// Returns null for fields that cannot be captured, and otherwise a slot with its capture
        /// kind and any time-rebasing choice.
        /// </summary>
        private static FieldPlan ClassifyField(FieldInfo field, bool allowReferences) {
            Type type = field.FieldType;
            TypePlan plan = PlanFor(type);
            if (plan.Kind == PlanKind.Unsupported) { return null; }
            // Script-level fields that point at Unity objects are dropped; only references nested
            // inside collections or plain objects are kept.
            if (plan.Kind == PlanKind.UnityRef && !allowReferences) { return null; }
            bool readOnly = field.IsInitOnly;
            // Example: readonly List<int> is kept and refilled in place, while readonly int is
            // dropped because restoring it would need SetValue on an init-only field.
            if (readOnly && !IsFilledInPlace(plan)) { return null; }

            FieldPlan slot = new FieldPlan { Field = field, Plan = plan, ReadOnly = readOnly };
            switch (plan.Kind) {
                case PlanKind.Scalar: slot.Kind = FieldKind.Plain; break;
                case PlanKind.TimeSince: slot.Kind = FieldKind.TimeSince; break;
                // Arrays of enums or primitives are copied with a flat Clone. Arrays of strings,
                // Unity structs or anything else go through the deep path instead.
                case PlanKind.Array: slot.Kind = plan.Element.Kind == PlanKind.Scalar && IsSupportedScalar(plan.ElementType) && plan.ElementType != typeof(string)
                        ? FieldKind.Array : FieldKind.Deep; break;
                default: slot.Kind = FieldKind.Deep; break;
            }

            // Float and double fields can hold clock times. A "Class.field" entry in RebaseFields
            // picks the clock exactly. Otherwise, a double whose name ends in "Timestamp" on a
            // game type uses the Input clock. Otherwise, a name match in one of the listed classes
            // only flags the field, and IsNearNow decides at each capture.
            if (type == typeof(float) || type == typeof(double)) {
                Type declaring = field.DeclaringType;
                TimeClock clock;
                if (declaring != null && RebaseFields.TryGetValue(declaring.Name + "." + field.Name, out clock)) {
                    slot.Kind = FieldKind.Rebased;
                    slot.Clock = clock;
                } else if (type == typeof(double) && declaring != null && IsGameType(declaring)
                    && field.Name.EndsWith("Timestamp", StringComparison.Ordinal)) {
                    slot.Kind = FieldKind.Rebased;
                    slot.Clock = TimeClock.Input;
                } else if (declaring != null && RebaseHeuristicClasses.Contains(declaring.Name)
                    && RebaseNamePattern.IsMatch(field.Name)) {
                    slot.HeuristicRebase = true;
                }
            }
            return slot;
        }

        /// <summary>
        /// Plans are built once per runtime type. A build that throws is cached as an empty array,
        /// so that type is never retried and captures nothing.
        /// </summary>
        private static FieldPlan[] GetCaptureFields(Type type) {
            FieldPlan[] plans;
            if (FieldCache.TryGetValue(type, out plans)) { return plans; }
            try {
                plans = BuildFieldPlans(type, true) ?? new FieldPlan[0];
            } catch { plans = new FieldPlan[0]; }
            FieldCache[type] = plans;
            return plans;
        }

        /// <summary>
        /// Enums, primitives other than IntPtr and UIntPtr, strings and a fixed set of Unity value
        /// structs count as scalars that are copied by value.
        /// </summary>
        private static bool IsSupportedScalar(Type type) {
            if (type.IsEnum) { return true; }
            if (type.IsPrimitive) { return type != typeof(IntPtr) && type != typeof(UIntPtr); }
            return type == typeof(string)
                || type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4)
                || type == typeof(Quaternion) || type == typeof(Color) || type == typeof(Color32)
                || type == typeof(Vector2Int) || type == typeof(Vector3Int)
                || type == typeof(Rect) || type == typeof(Bounds) || type == typeof(LayerMask)
                || type == typeof(Matrix4x4) || type == typeof(Plane) || type == typeof(Ray);
        }

        private static bool IsSupportedType(Type type) {
            return PlanFor(type).Kind != PlanKind.Unsupported;
        }

        /// <summary>
        /// A Behaviour counts as live when it is active and enabled. Any other Component counts as
        /// live when its GameObject is active in the hierarchy. Anything that is not a component
        /// counts as live, and an exception counts as not live.
        /// </summary>
        private static bool IsLiveTarget(object target) {
            try {
                Behaviour behaviour = target as Behaviour;
                if (behaviour != null) { return behaviour.isActiveAndEnabled; }
                Component component = target as Component;
                if (component != null) { return component.gameObject.activeInHierarchy; }
            } catch { return false; }
            return true;
        }

        /// <summary>
        /// max is raised to at least 1024, so passing 100 still allows up to 1024 fields. The deep
        /// context is created on the first deep field and then shared by every field of this
        /// target, so two fields that point to the same object capture one shared node.
        /// </summary>
        private static List<FieldState> CaptureFields(object target, int max) {
            if (target == null) { return null; }
            if (max < 1024) { max = 1024; }
            FieldPlan[] slots = GetCaptureFields(target.GetType());
            List<FieldState> values = new List<FieldState>(Mathf.Min(max, slots.Length));
            DeepContext context = null;
            int live = -1; // -1 until the first non-value field with value null is reached, then resolved once per owner
            for (int i = 0; i < slots.Length && values.Count < max; i++) {
                FieldPlan slot = slots[i];
                // Light captures skip every collection and plain-object field and keep only flat
                // values.
                if (_lightCapture && slot.Kind == FieldKind.Deep) { continue; }
                object value;
                try { value = slot.Field.GetValue(target); } catch { continue; }
                // A null reference field on an inactive owner is skipped instead of being recorded
                // as Null, so restore will not clear it. Liveness is checked at most once per
                // owner.
                if (value == null && slot.Kind == FieldKind.Deep && !slot.Field.FieldType.IsValueType) {
                    if (live < 0) { try { live = IsLiveTarget(target) ? 1 : 0; } catch { live = 0; } }
                    if (live == 0) { continue; }
                }
                FieldState state;
                try { state = CaptureField(slot, target, value, ref context); } catch { continue; }
                if (state != null) { values.Add(state); }
            }
            // The cap is reported only when the script really has more slots than were taken.
            if (values.Count >= max && slots.Length > max) {
                NoteCap("fields per script", max);
            }
            return values;
        }

        private static FieldState CaptureField(FieldPlan plan, object owner, object value, ref DeepContext context) {
            // Value starts as the raw field value, which the Plain and Rebased kinds store
            // unchanged.
            FieldState state = new FieldState { Field = plan.Field, Name = plan.Field.Name, Value = value };
            switch (plan.Kind) {
                case FieldKind.TimeSince: {
                    // Only the stamp's float time field is stored; ApplyField rebuilds the stamp
                    // from it.
                    FieldInfo since = StampTimeField(plan.Field.FieldType);
                    if (since == null || value == null) { return null; }
                    state.Kind = FieldKind.TimeSince;
                    state.Value = since.GetValue(value);
                    break;
                }
                case FieldKind.Array: {
                    Array source = value as Array;
                    state.Kind = FieldKind.Array;
                    // The clone keeps later writes to the live array out of the snapshot. A
                    // shallow clone is enough because these elements are enums or primitives,
                    // which are copied by value.
                    state.Value = source == null ? null : source.Clone();
                    break;
                }
                case FieldKind.Rebased:
                    // The raw clock value is stored, and RebaseValue shifts it by the clock's
                    // delta at restore.
                    state.Kind = FieldKind.Rebased;
                    state.Clock = plan.Clock;
                    break;
                case FieldKind.Deep: {
                    if (value == null) {
                        state.Kind = FieldKind.Null; // cleared back to null by restore
                    } else {
                        // CaptureContext is one shared instance. Clearing Seen and Nodes here
                        // makes the node cap and the identity map span a single script's capture.
                        if (context == null) { context = CaptureContext; context.Seen.Clear(); context.Nodes = 0; }
                        DeepValue deep = CaptureDeep(plan.Plan, value, 0, context);
                        if (deep == null) { return null; }
                        state.Kind = FieldKind.Deep;
                        state.Value = deep;
                        // Owner lets ApplyField tell whether the state is written back into the
                        // object it came from.
                        state.Owner = owner;
                    }
                    break;
                }
                default:
                    state.Kind = FieldKind.Plain;
                    // Example: with Time.time at 100, a flagged value of 98 lies within
                    // RebaseWindow and is shifted like a scaled-clock time, while a value far from
                    // 100 is restored as it was.
                    if (plan.HeuristicRebase && IsNearNow(value)) { state.Kind = FieldKind.Rebased; state.Clock = TimeClock.Scaled; }
                    break;
            }
            return state;
        }

        /// <summary>
        /// Only float and double values can qualify; the window is inclusive at both ends around
        /// the current scaled time.
        /// </summary>
        private static bool IsNearNow(object value) {
            double number;
            if (value is float) { number = (float)value; }
            else if (value is double) { number = (double)value; }
            else { return false; }
            double now = Time.time;
            return number >= now - RebaseWindow && number <= now + RebaseWindow;
        }

        /// <summary>
        /// Scalar and Unity-reference elements are copied into a typed array as a whole, with no
        /// DeepValue per element.
        /// </summary>
        private static bool IsFlatElement(TypePlan element) {
            return element.Kind == PlanKind.Scalar || element.Kind == PlanKind.UnityRef;
        }

        private static DeepValue IdentityValue(object value) {
            return new DeepValue { Kind = PlanKind.Scalar, Value = value };
        }

        /// <summary>
        /// Builds the DeepValue for value under plan. Reference objects that are already in
        /// context.Seen return their existing node, so shared and cyclic references keep their
        /// shape.
        /// </summary>
        private static DeepValue CaptureDeep(TypePlan plan, object value, int depth, DeepContext context) {
            if (value == null) { return NullValue; }
            // Past MaxDeepNodes, values are kept by reference rather than copied, so later changes
            // to them also show up in the snapshot.
            if (++context.Nodes > MaxDeepNodes) {
                NoteCap("values inside one script's collections", MaxDeepNodes);
                return IdentityValue(value);
            }

            switch (plan.Kind) {
                case PlanKind.Scalar:
                    return new DeepValue { Kind = PlanKind.Scalar, Value = value };

                case PlanKind.TimeSince:
                case PlanKind.UnscaledTimeSince: {
                        FieldInfo since = StampTimeField(plan.Type);
                        if (since == null) { return IdentityValue(value); }
                        return new DeepValue { Kind = plan.Kind, Plan = plan, Value = since.GetValue(value) };
                    }

                case PlanKind.UnityRef:
                    // A destroyed Unity object is captured as null.
                    if (!GameBridge.IsAlive(value)) { return NullValue; }
                    return new DeepValue { Kind = PlanKind.UnityRef, Value = value };

                case PlanKind.Nullable:
                    return CaptureDeep(plan.Element, value, depth, context);

                case PlanKind.Curve:
                    return CaptureCurve(plan, value as AnimationCurve);

                case PlanKind.Unsupported:
                case PlanKind.Null:
                case PlanKind.Rebased:
                    return IdentityValue(value);
            }

            // A reference-typed slot may hold a subclass, so the value is planned by its runtime
            // type. If that plan's kind comes before Array in PlanKind's order, the value is kept
            // by reference.
            Type actual = value.GetType();
            if (actual != plan.Type && !plan.Type.IsValueType) {
                plan = PlanFor(actual);
                if (plan.Kind < PlanKind.Array) { return IdentityValue(value); }
            }
            if (depth >= MaxDeepDepth) {
                NoteCap("nesting depth of plain objects/collections", MaxDeepDepth);
                return IdentityValue(value);
            }

            // The node is registered before its children are captured. A list that contains itself
            // therefore gets an Items entry that points back to its own node. Boxed value types
            // have no identity and are not tracked.
            bool cyclable = !actual.IsValueType;
            DeepValue seen;
            if (cyclable && context.Seen.TryGetValue(value, out seen)) { return seen; }
            DeepValue node = new DeepValue { Kind = plan.Kind, Plan = plan, Value = value };
            if (cyclable) { context.Seen[value] = node; }

            switch (plan.Kind) {
                case PlanKind.Array: {
                        Array array = (Array)value;
                        int length = array.Length;
                        node.Length = length;
                        if (IsFlatElement(plan.Element)) {
                            node.Fast = (Array)array.Clone();
                        } else {
                            node.Items = new DeepValue[length];
                            for (int i = 0; i < length; i++) {
                                node.Items[i] = CaptureDeep(plan.Element, array.GetValue(i), depth + 1, context);
                            }
                        }
                        break;
                    }

                case PlanKind.List: {
                        IList list = (IList)value;
                        int length = list.Count;
                        node.Length = length;
                        if (IsFlatElement(plan.Element)) {
                            // The typed array lets RestoreList hand it straight to
                            // List<T>.AddRange.
                            Array values = Array.CreateInstance(plan.ElementType, length);
                            list.CopyTo(values, 0);
                            node.Fast = values;
                        } else {
                            node.Items = new DeepValue[length];
                            for (int i = 0; i < length; i++) {
                                node.Items[i] = CaptureDeep(plan.Element, list[i], depth + 1, context);
                            }
                        }
                        break;
                    }

                case PlanKind.HashSet:
                case PlanKind.Queue:
                case PlanKind.Stack: {
                        // Enumeration gives a Stack top first and a Queue head first;
                        // RestoreSequence relies on this order.
                        List<object> items = new List<object>();
                        foreach (object element in (IEnumerable)value) { items.Add(element); }
                        node.Length = items.Count;
                        if (IsFlatElement(plan.Element)) {
                            Array values = Array.CreateInstance(plan.ElementType, items.Count);
                            for (int i = 0; i < items.Count; i++) { values.SetValue(items[i], i); }
                            node.Fast = values;
                        } else {
                            node.Items = new DeepValue[items.Count];
                            for (int i = 0; i < items.Count; i++) {
                                node.Items[i] = CaptureDeep(plan.Element, items[i], depth + 1, context);
                            }
                        }
                        break;
                    }

                // Keys go in Items and values in Values, paired by index. Length records how many
                // pairs were actually read.
                case PlanKind.Dictionary: {
                        IDictionary dicionario = (IDictionary)value;
                        int length = dicionario.Count;
                        node.Items = new DeepValue[length];
                        node.Values = new DeepValue[length];
                        int i = 0;
                        IDictionaryEnumerator enumerator = dicionario.GetEnumerator();
                        while (i < length && enumerator.MoveNext()) {
                            node.Items[i] = CaptureDeep(plan.Element, enumerator.Key, depth + 1, context);
                            node.Values[i] = CaptureDeep(plan.Value, enumerator.Value, depth + 1, context);
                            i++;
                        }
                        node.Length = i;
                        break;
                    }

                case PlanKind.Object: {
                        FieldPlan[] slots = plan.Fields;
                        node.Items = new DeepValue[slots.Length]; // field values of this shape, for in-place restore
                        for (int i = 0; i < slots.Length; i++) {
                            FieldPlan one = slots[i];
                            object fieldValue;
                            // A field that throws on read leaves its slot null.
                            try { fieldValue = one.Field.GetValue(value); } catch { continue; }
                            // Time fields inside nested objects become Rebased nodes. An exact
                            // table match uses its own clock, and a heuristic match uses the
                            // scaled clock.
                            if (one.Kind == FieldKind.Rebased || (one.HeuristicRebase && IsNearNow(fieldValue))) {
                                node.Items[i] = new DeepValue { Kind = PlanKind.Rebased, Value = fieldValue,
                                    Clock = one.Kind == FieldKind.Rebased ? one.Clock : TimeClock.Scaled };
                            } else {
                                node.Items[i] = CaptureDeep(one.Plan, fieldValue, depth + 1, context);
                            }
                        }
                        break;
                    }

                default:
                    return IdentityValue(value);
            }
            return node;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static DeepValue CaptureCurve(TypePlan plan, AnimationCurve curve) {
            // The cast to object makes this a plain null check rather than Unity's overloaded
            // comparison.
            if ((object)curve == null) { return NullValue; }
            return new DeepValue {
                Kind = PlanKind.Curve, Plan = plan, Value = curve,
                Keys = curve.keys, PreWrap = curve.preWrapMode, PostWrap = curve.postWrapMode,
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static object RestoreCurve(DeepValue node, object current, bool foreign) {
            AnimationCurve curve = (foreign ? current : node.Value) as AnimationCurve;
            if ((object)curve == null) { curve = new AnimationCurve(); }
            curve.keys = node.Keys;
            curve.preWrapMode = node.PreWrap;
            curve.postWrapMode = node.PostWrap;
            return curve;
        }

        /// <summary>
        /// Example: a saved 12.5 on a clock whose delta is 3 becomes 15.5. Values that are neither
        /// float nor double pass through unchanged.
        /// </summary>
        private static object RebaseValue(object value, TimeClock clock) {
            double delta = clock == TimeClock.Input ? _restoreInputDelta
                : clock == TimeClock.Unscaled ? _restoreUnscaledDelta : _restoreTimeDelta;
            if (value is float) { return (float)((float)value + delta); }
            if (value is double) { return (double)value + delta; }
            return value;
        }

        private static void ApplyFields(object target, List<FieldState> values) {
            if (target == null || values == null) { return; }
            // Clearing before and after keeps the node-to-instance map scoped to one target and
            // drops its references once the target is done.
            RestoredNodes.Clear();
            for (int i = 0; i < values.Count; i++) {
                try { ApplyField(target, values[i]); } catch { continue; }
            }
            RestoredNodes.Clear();
        }

        private static void ApplyField(object target, FieldState state) {
            switch (state.Kind) {
                // The stamp is a struct, so the boxed copy read here has to be written back into
                // the field after its time is set. Example: a saved 10 with a delta of 2 becomes
                // 12.
                case FieldKind.TimeSince: {
                        FieldInfo since = StampTimeField(state.Field.FieldType);
                        if (since == null) { break; }
                        object current = state.Field.GetValue(target);
                        since.SetValue(current, (float)state.Value + _restoreTimeDelta);
                        state.Field.SetValue(target, current);
                        break;
                    }

                case FieldKind.Array: {
                        Array source = state.Value as Array;
                        if (source != null) {
                            Array current = state.Field.GetValue(target) as Array;
                            // A live array of the same length is overwritten in place. Otherwise a
                            // copy replaces the array, unless the field is readonly.
                            if (current != null && current.Length == source.Length) {
                                Array.Copy(source, current, source.Length);
                            } else if (!state.Field.IsInitOnly) {
                                state.Field.SetValue(target, source.Clone());
                            }
                        }
                        break;
                    }

                case FieldKind.Null:
                    if (!state.Field.IsInitOnly) { state.Field.SetValue(target, null); }
                    break;

                case FieldKind.Rebased:
                    state.Field.SetValue(target, RebaseValue(state.Value, state.Clock));
                    break;

                case FieldKind.Deep: {
                        DeepValue deep = state.Value as DeepValue;
                        if (deep != null) {
                            object current = state.Field.GetValue(target);
                            // foreign is true when the snapshot was taken from a different object
                            // than target.
                            bool foreign = !ReferenceEquals(target, state.Owner);
                            object restored = RestoreDeep(deep, current, foreign);
                            // Writes only when restore produced a value, any Unity reference is
                            // still alive, and the field is not readonly. A reference that was
                            // already refilled in place is not written again, but a value type
                            // must always be written back because it was filled as a copy.
                            if (restored != SkipValue
                                && (deep.Kind != PlanKind.UnityRef || GameBridge.IsAlive(restored))
                                && !state.Field.IsInitOnly && (state.Field.FieldType.IsValueType || !ReferenceEquals(restored, current))) {
                                state.Field.SetValue(target, restored);
                            }
                        }
                        break;
                    }

                default:
                    state.Field.SetValue(target, state.Value);
                    break;
            }
        }

        // Returns SkipValue when a plain instance cannot be made. current and the node's shape decide whether an
        // existing object is restored in place or replaced; foreign means the pairing is not by construction.
        private static object RestoreDeep(DeepValue node, object current, bool foreign) {
            // Leaf kinds return their value directly. Container and object kinds then resolve an
            // instance and fill it.
            if (node == null) { return SkipValue; }
            switch (node.Kind) {
                case PlanKind.Null:
                    return null;
                case PlanKind.Scalar:
                case PlanKind.UnityRef:
                    return node.Value;
                case PlanKind.Rebased:
                    return RebaseValue(node.Value, node.Clock);
                case PlanKind.TimeSince:
                case PlanKind.UnscaledTimeSince: {
                        FieldInfo since = StampTimeField(node.Plan.Type);
                        if (since == null) { return SkipValue; }
                        object stamp = Activator.CreateInstance(node.Plan.Type);
                        float delta = node.Kind == PlanKind.TimeSince ? _restoreTimeDelta : _restoreUnscaledDelta;
                        since.SetValue(stamp, (float)node.Value + delta);
                        return stamp;
                    }
                case PlanKind.Curve:
                    return RestoreCurve(node, current, foreign);
            }

            object existing;
            // The instance is registered before its contents are filled, so cyclic or shared nodes
            // resolve to the same object. Value-type instances are not shared.
            if (RestoredNodes.TryGetValue(node, out existing)) { return existing; }
            object instance = ResolveInstance(node, current, foreign);
            if (instance == null) { return SkipValue; }
            if (!node.Plan.Type.IsValueType) { RestoredNodes[node] = instance; }
            switch (node.Kind) {
                case PlanKind.Array: RestoreArray(node, (Array)instance, foreign); break;
                case PlanKind.List: RestoreList(node, (IList)instance, foreign); break;
                case PlanKind.HashSet:
                case PlanKind.Queue:
                case PlanKind.Stack: RestoreSequence(node, instance, foreign); break;
                case PlanKind.Dictionary: RestoreDictionary(node, (IDictionary)instance, foreign); break;
                case PlanKind.Object: RestoreObject(node, instance, foreign); break;
                default: return SkipValue;
            }
            return instance;
        }

        /// <summary>
        /// For a value type, a current value of the same type is reused; otherwise the captured box
        /// is copied. For a reference type, the captured object is reused when not foreign, and the
        /// current object is reused when foreign and of the exact type. Arrays are reallocated when
        /// the length differs. Other types are constructed, non-public constructors allowed, or
        /// else created uninitialized.
        /// </summary>
        private static object ResolveInstance(DeepValue node, object current, bool foreign) {
            Type type = node.Plan.Type;
            if (type.IsValueType) {
                if (current != null && current.GetType() == type) { return current; }
                if (node.Value == null) { return null; }
                // GetObjectValue copies a boxed struct, so filling it in place does not alter the
                // snapshot.
                return RuntimeHelpers.GetObjectValue(node.Value);
            }
            object pooled = foreign ? (current != null && current.GetType() == type ? current : null) : node.Value;
            if (node.Kind == PlanKind.Array) {
                Array array = pooled as Array;
                if (array == null || array.Length != node.Length) {
                    return Array.CreateInstance(node.Plan.ElementType, node.Length);
                }
                return array;
            }
            if (pooled != null) { return pooled; }
            try { return Activator.CreateInstance(type, true); }
            catch {
                try { return FormatterServices.GetUninitializedObject(type); } catch { return null; }
            }
        }

        /// <summary>
        /// Elements are restored without a current instance. Skipped values and destroyed Unity
        /// objects are omitted, so the result can be shorter than the captured Length.
        /// </summary>
        private static List<object> RestoreItems(DeepValue node, bool foreign) {
            List<object> items = new List<object>(node.Length);
            if (node.Fast != null) {
                bool dropDestroyed = node.Plan.Element.Kind == PlanKind.UnityRef;
                for (int i = 0; i < node.Fast.Length; i++) {
                    object element = node.Fast.GetValue(i);
                    if (!dropDestroyed || GameBridge.IsAlive(element)) { items.Add(element); }
                }
                return items;
            }
            if (node.Items == null) { return items; }
            for (int i = 0; i < node.Items.Length; i++) {
                DeepValue element = node.Items[i];
                if (element == null) { continue; }
                object value = RestoreDeep(element, null, foreign);
                if (value != SkipValue && (element.Kind != PlanKind.UnityRef || GameBridge.IsAlive(value))) { items.Add(value); }
            }
            return items;
        }

        private static void RestoreArray(DeepValue node, Array array, bool foreign) {
            if (node.Fast != null) {
                // When lengths differ, only the shorter length is copied.
                Array.Copy(node.Fast, array, Math.Min(node.Fast.Length, array.Length));
                return;
            }
            if (node.Items == null) { return; }
            int count = Math.Min(node.Items.Length, array.Length);
            for (int i = 0; i < count; i++) {
                DeepValue element = node.Items[i];
                if (element == null) { continue; }
                try {
                    // Only elements whose kind comes at or after Curve in PlanKind's order get the
                    // existing array slot to refill.
                    object current = element.Kind >= PlanKind.Curve ? array.GetValue(i) : null;
                    object restored = RestoreDeep(element, current, foreign);
                    if (restored != SkipValue) { array.SetValue(restored, i); }
                } catch { }
            }
        }

        private static void RestoreList(DeepValue node, IList list, bool foreign) {
            // The AddRange fast path is used only for scalar elements. Flat Unity references go
            // through RestoreItems so that destroyed objects are dropped.
            if (node.Fast != null && node.Plan.AddRange != null && node.Plan.Element.Kind == PlanKind.Scalar) {
                list.Clear();
                node.Plan.AddRange.Invoke(list, new object[] { node.Fast });
                return;
            }
            List<object> items = RestoreItems(node, foreign);
            list.Clear();
            for (int i = 0; i < items.Count; i++) {
                try { list.Add(items[i]); } catch { }
            }
        }

        private static void RestoreSequence(DeepValue node, object collection, bool foreign) {
            List<object> items = RestoreItems(node, foreign);
            // The collection is cleared and then refilled one item at a time through the reflected
            // adder. A failed add skips only that item.
            node.Plan.Clear.Invoke(collection, null);
            bool reverse = node.Kind == PlanKind.Stack; // enqueue/push replays restore head-first / top-first order
            object[] argument = new object[1];
            for (int i = 0; i < items.Count; i++) {
                argument[0] = items[reverse ? items.Count - 1 - i : i];
                try { node.Plan.Add.Invoke(collection, argument); } catch { }
            }
        }

        /// <summary>
        /// All pairs are restored before the Clear. Null, skipped or destroyed keys drop their
        /// pair. The indexer means that if two restored keys are equal, the later one wins.
        /// </summary>
        private static void RestoreDictionary(DeepValue node, IDictionary dictionary, bool foreign) {
            int count = node.Items != null ? node.Items.Length : 0;
            object[] keys = new object[count];
            object[] values = new object[count];
            bool[] valid = new bool[count];
            for (int i = 0; i < count; i++) {
                DeepValue keyNode = node.Items[i];
                DeepValue valueNode = node.Values[i];
                if (keyNode == null || valueNode == null) { continue; }
                object key = RestoreDeep(keyNode, null, foreign);
                if (key == null || key == SkipValue || (keyNode.Kind == PlanKind.UnityRef && !GameBridge.IsAlive(key))) { continue; }
                object value = RestoreDeep(valueNode, null, foreign);
                if (value == SkipValue) { continue; }
                keys[i] = key;
                values[i] = value;
                valid[i] = true;
            }
            dictionary.Clear();
            for (int i = 0; i < count; i++) {
                if (!valid[i]) { continue; }
                try { dictionary[keys[i]] = values[i]; } catch { }
            }
        }
    }
}
