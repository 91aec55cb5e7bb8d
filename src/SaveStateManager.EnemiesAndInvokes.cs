/*
 * Captures and restores several extra parts of a savestate: pending Invoke timers, coroutine
 * fields, enemy child hierarchies, boss intro components and helper objects, player parenting and
 * transform, held input and timing, and the set of loaded scenes. Each Capture method stores its
 * result in the savestate with SetExt under a string key, and the matching Restore method reads it
 * back with GetExt and adds to the restored and missing counters passed by reference.
 * CaptureInvokes rewrites the PendingInvokes lists of component snapshots already held in the
 * state, so those snapshots must be captured before it runs. Its elapsed-time estimates depend on
 * the _invokeFirstSeen and _invokeDeclaredDelay tables, which carry over from one capture to the
 * next. Enemy children are addressed by sibling-index paths that EnemyPath builds and
 * ResolveEnemyPath follows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        // ============================== small helpers ==============================

        private static void ApplyAnimatorSnapshot(Animator target, AnimatorState snapshot)
        {
            // Returns without doing anything when the target has no controller assigned. A missing
            // snapshot or target also returns early.
            if (target == null || snapshot == null || target.runtimeAnimatorController == null) return;
            // The snapshot's fields are copied into a fresh AnimatorState whose Animator is the
            // target, so RestoreAnimator writes onto this target rather than onto the animator the
            // snapshot was taken from.
            RestoreAnimator(new AnimatorState
            {
                Animator = target,
                Enabled = snapshot.Enabled,
                Speed = snapshot.Speed,
                LayerCount = snapshot.LayerCount,
                StateHashes = snapshot.StateHashes,
                NormalizedTimes = snapshot.NormalizedTimes,
                LayerWeights = snapshot.LayerWeights,
                Parameters = snapshot.Parameters,
            });
        }

        /// <summary>
        /// Applies saved rigidbody settings onto the given body, which need not be the body the
        /// snapshot came from.
        /// </summary>
        private static void RestoreBodyOn(BodyState snapshot, Rigidbody body)
        {
            if (snapshot == null || body == null) return;
            try
            {
                body.constraints = snapshot.Constraints;
                body.useGravity = snapshot.UseGravity;
                body.detectCollisions = snapshot.DetectCollisions;
                body.drag = snapshot.Drag;
                body.angularDrag = snapshot.AngularDrag;
                // isKinematic is written before the velocity block, so velocities and sleep state
                // are only applied when the body ends up non-kinematic under the saved flag.
                body.isKinematic = snapshot.IsKinematic;
                if (!body.isKinematic)
                {
                    body.velocity = snapshot.Velocity;
                    body.angularVelocity = snapshot.AngularVelocity;
                    // The saved sleep flag decides between Sleep and WakeUp, so a body that was
                    // resting at capture goes back to sleep instead of staying awake after
                    // restore.
                    if (snapshot.Sleeping) body.Sleep();
                    else body.WakeUp();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a slash-separated list of sibling indices from root down to target. For example,
        /// if target is child 0 of root's child 2, the path is "2/0". An empty string is returned
        /// when either argument is null, when target is the root itself, or when target is not
        /// under root.
        /// </summary>
        private static string EnemyPath(Transform root, Transform target)
        {
            if (root == null || target == null || ReferenceEquals(root, target)) return string.Empty;
            List<int> indices = new List<int>(4);
            Transform cursor = target;
            while (cursor != null && !ReferenceEquals(cursor, root))
            {
                // Indices are collected from the leaf upward and reversed afterward into
                // root-to-leaf order.
                indices.Add(cursor.GetSiblingIndex());
                cursor = cursor.parent;
            }
            // Reaching null means the walk passed the scene root without meeting root, so target
            // lies outside root's hierarchy.
            if (cursor == null) return string.Empty;
            indices.Reverse();
            StringBuilder sb = new StringBuilder(8);
            for (int i = 0; i < indices.Count; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append(indices[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Follows a path made by EnemyPath back down from root, so "2/0" resolves to
        /// root.GetChild(2).GetChild(0). A null or empty path yields root itself. Any segment that
        /// is not an integer, or that is out of range for the current child count, yields null. The
        /// path depends on sibling order, so children reordered after capture resolve to different
        /// transforms.
        /// </summary>
        private static Transform ResolveEnemyPath(Transform root, string path)
        {
            if (root == null) return null;
            if (string.IsNullOrEmpty(path)) return root;
            string[] parts = path.Split('/');
            Transform cursor = root;
            for (int i = 0; i < parts.Length; i++)
            {
                int index;
                if (!int.TryParse(parts[i], out index)) return null;
                if (index < 0 || index >= cursor.childCount) return null;
                cursor = cursor.GetChild(index);
                if (cursor == null) return null;
            }
            return cursor;
        }

        /// <summary>
        /// Recreates a missing enemy child by cloning the transform at the same path in the enemy's
        /// template. For example, the path "2/0/3" splits into the parent path "2/0" and the index
        /// 3. The parent must resolve both on the live root and on the template, and the index is
        /// checked against the template parent's child count. Null is returned on any mismatch.
        /// </summary>
        private Transform RebuildEnemyChild(EnemyExtraState extra, Transform root, EnemyChildState child)
        {
            if (extra == null || extra.Template == null || root == null || child == null) return null;
            string path = child.Path;
            int slash = path.LastIndexOf('/');
            string parentPath = slash >= 0 ? path.Substring(0, slash) : string.Empty;
            int index;
            // A path with no slash is a direct child of root, so the whole string is the index and
            // parentPath stays empty, which resolves to root.
            if (!int.TryParse(slash >= 0 ? path.Substring(slash + 1) : path, out index)) return null;

            Transform parent = ResolveEnemyPath(root, parentPath);
            Transform templateParent = ResolveEnemyPath(extra.Template.transform, parentPath);
            if (parent == null || templateParent == null || index < 0 || index >= templateParent.childCount) return null;
            Transform source = templateParent.GetChild(index);
            if (source == null) return null;

            try
            {
                // The clone is made unparented and deactivated first. It is then attached with
                // worldPositionStays false, and its local pose and name come from the saved child
                // state.
                GameObject copy = Object.Instantiate(source.gameObject);
                copy.name = child.Name;
                copy.SetActive(false);
                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = child.LocalPosition;
                copy.transform.localRotation = child.LocalRotation;
                copy.transform.localScale = child.LocalScale;
                // The saved active flag is applied only after the clone is placed, and only when
                // it differs from the current state.
                if (copy.activeSelf != child.ActiveSelf) copy.SetActive(child.ActiveSelf);
                return copy.transform;
            }
            catch (Exception ex)
            {
                // A failed clone is logged and reported as null, so the caller treats the child as
                // not rebuilt.
                _plugin.LogWarning("Enemy child rebuild skipped: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Drops trace entries whose invoke key was not seen in the current capture, so an invoke
        /// that fires or is cancelled restarts its elapsed time if it is scheduled again later.
        /// </summary>
        private void PruneInvokeTrace(HashSet<string> live)
        {
            // Once the first-seen table grows past MaxInvokeTraceEntries, both tables are wiped
            // rather than pruned. Every invoke in the next capture then counts as newly seen, with
            // its full declared delay remaining.
            if (_invokeFirstSeen.Count > MaxInvokeTraceEntries)
            {
                _invokeFirstSeen.Clear();
                _invokeDeclaredDelay.Clear();
                return;
            }
            if (live.Count == 0 && _invokeFirstSeen.Count == 0) return;

            List<string> stale = null;
            foreach (string key in _invokeFirstSeen.Keys)
            {
                if (live.Contains(key)) continue;
                if (stale == null) stale = new List<string>();
                stale.Add(key);
            }
            // A null stale list means every tracked key was live, so nothing is removed.
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                _invokeFirstSeen.Remove(stale[i]);
                _invokeDeclaredDelay.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Gathers the component snapshots that can hold pending invokes. These come from the
        /// player extra, player parts, extra components, HUD parts, the behaviours of
        /// non-lightweight enemies, level elements, and doors with their parts. A null state gives
        /// an empty list.
        /// </summary>
        private static List<ComponentSnapshot> CollectInvokeSnapshots(Savestate state)
        {
            List<ComponentSnapshot> list = new List<ComponentSnapshot>(64);
            if (state == null) return list;

            if (state.Player != null) AddInvokeSnapshot(list, state.Player.Extra);
            AddInvokeSnapshots(list, state.PlayerParts);
            AddInvokeSnapshots(list, state.ExtraComponents);
            AddInvokeSnapshots(list, state.HudParts);

            if (state.Enemies != null)
            {
                for (int i = 0; i < state.Enemies.Count; i++)
                {
                    EnemyState enemy = state.Enemies[i];
                    if (enemy != null && !enemy.Lightweight) AddInvokeSnapshots(list, enemy.Behaviours);
                }
            }
            if (state.LevelElements != null)
            {
                for (int i = 0; i < state.LevelElements.Count; i++)
                {
                    LevelElementState element = state.LevelElements[i];
                    if (element != null) AddInvokeSnapshot(list, element.Component);
                }
            }
            if (state.Doors != null)
            {
                for (int i = 0; i < state.Doors.Count; i++)
                {
                    DoorState door = state.Doors[i];
                    if (door == null) continue;
                    AddInvokeSnapshot(list, door.Generic);
                    if (door.Parts == null) continue;
                    for (int p = 0; p < door.Parts.Count; p++)
                    {
                        if (door.Parts[p] != null) AddInvokeSnapshot(list, door.Parts[p].Snapshot);
                    }
                }
            }
            return list;
        }

        private static void AddInvokeSnapshots(List<ComponentSnapshot> into, List<ComponentSnapshot> snapshots)
        {
            if (snapshots == null) return;
            for (int i = 0; i < snapshots.Count; i++) AddInvokeSnapshot(into, snapshots[i]);
        }

        private static void AddInvokeSnapshot(List<ComponentSnapshot> into, ComponentSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Component == null) return;
            // Snapshots whose component has been destroyed are left out, so invoke capture only
            // reads live owners.
            if (!GameBridge.IsAlive(snapshot.Component)) return;
            into.Add(snapshot);
        }

        /// <summary>
        /// True only for List&lt;T&gt; where T derives from UnityEngine.Object, such as
        /// List&lt;GameObject&gt;. Arrays and other collection types do not match.
        /// </summary>
        private static bool IsObjectList(FieldInfo field)
        {
            Type type = field.FieldType;
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(List<>)) return false;
            return typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Walks the type and each base type up to, but not including, MonoBehaviour. DeclaredOnly
        /// makes each level report only its own fields, so private base-class fields are found
        /// without duplicates. The result, including an empty array, is cached per type in
        /// ListFieldCache, so the reflection runs once per type.
        /// </summary>
        private static FieldInfo[] GetObjectListFields(Type type)
        {
            FieldInfo[] cached;
            if (ListFieldCache.TryGetValue(type, out cached)) return cached;

            List<FieldInfo> found = new List<FieldInfo>(4);
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (IsObjectList(fields[i])) found.Add(fields[i]);
                }
            }
            cached = found.ToArray();
            ListFieldCache[type] = cached;
            return cached;
        }

        /// <summary>
        /// Records, for each Object-list field of target, the items it currently holds. Null is
        /// returned when target is null or its type has no such fields.
        /// </summary>
        private static List<ListRefState> CaptureListRefs(object target)
        {
            if (target == null) return null;
            FieldInfo[] fields = GetObjectListFields(target.GetType());
            if (fields.Length == 0) return null;

            List<ListRefState> refs = new List<ListRefState>(fields.Length);
            for (int i = 0; i < fields.Length; i++)
            {
                IList list;
                // A field that throws on read is skipped, and the other fields are still recorded.
                try { list = fields[i].GetValue(target) as IList; } catch { continue; }
                if (list == null) continue;

                List<Object> items = new List<Object>(list.Count);
                for (int j = 0; j < list.Count; j++)
                {
                    Object item = list[j] as Object;
                    // The Unity null check also drops destroyed objects, so only live entries are
                    // saved.
                    if (item != null) items.Add(item);
                }
                refs.Add(new ListRefState { Field = fields[i], Items = items.ToArray() });
            }
            return refs;
        }

        /// <summary>
        /// Clears each saved field's existing list in place and refills it, so every holder of that
        /// same list instance sees the restored contents. Items destroyed since capture are not
        /// re-added, so the list can come back shorter than it was saved.
        /// </summary>
        private static void RestoreListRefs(object target, List<ListRefState> refs)
        {
            if (target == null || refs == null) return;
            for (int i = 0; i < refs.Count; i++)
            {
                ListRefState entry = refs[i];
                try
                {
                    IList list = entry.Field.GetValue(target) as IList;
                    // A field that now holds null is left untouched; no new list is created for
                    // it.
                    if (list == null) continue;
                    list.Clear();
                    for (int j = 0; j < entry.Items.Length; j++)
                    {
                        if (GameBridge.IsAlive(entry.Items[j])) list.Add(entry.Items[j]);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds every door, including those on inactive objects, and adds each door's target
        /// objects into targets through CollectTargetObjects, starting at depth 0.
        /// </summary>
        private void CollectDoorRooms(HashSet<GameObject> targets)
        {
            Type doorType = _bridge.FindType("Door");
            if (doorType == null) return;
            Object[] doors;
            try { doors = Object.FindObjectsOfType(doorType, true); } catch { return; }
            for (int i = 0; i < doors.Length; i++)
            {
                try
                {
                    Component door = doors[i] as Component;
                    if (door != null) CollectTargetObjects(door, targets, 0);
                }
                catch (Exception ex) { _plugin.LogWarning("Door room capture skipped for one door: " + ex.Message); }
            }
        }

        /// <summary>
        /// Records the names of all valid, loaded scenes in scene-manager order, replacing any list
        /// already stored in the state.
        /// </summary>
        private void CaptureLoadedParts(Savestate state)
        {
            state.LoadedScenes.Clear();
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.IsValid() && scene.isLoaded) state.LoadedScenes.Add(scene.name);
            }
        }

        /// <summary>
        /// Compares the saved scene names with the scenes loaded now, without loading or unloading
        /// anything. For example, with {A, B} saved and {A, C} loaded, B is absent and adds one to
        /// missing with a warning, while C is only reported as information.
        /// </summary>
        private void RestoreLoadedParts(Savestate state, ref int missing)
        {
            HashSet<string> loaded = new HashSet<string>(StringComparer.Ordinal);
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.IsValid() && scene.isLoaded) loaded.Add(scene.name);
            }

            List<string> absent = new List<string>();
            for (int i = 0; i < state.LoadedScenes.Count; i++)
            {
                if (!loaded.Contains(state.LoadedScenes[i])) absent.Add(state.LoadedScenes[i]);
            }

            // Ordinal comparison matches scene names exactly, including case.
            HashSet<string> saved = new HashSet<string>(state.LoadedScenes, StringComparer.Ordinal);
            List<string> added = new List<string>();
            foreach (string name in loaded)
            {
                if (!saved.Contains(name)) added.Add(name);
            }

            if (absent.Count > 0)
            {
                missing += absent.Count;
                _plugin.LogWarning("Savestate expects scene(s) that are no longer loaded: " + string.Join(", ", absent.ToArray()) + ". Their contents cannot be restored; reload the level first.");
            }
            if (added.Count > 0)
                _plugin.LogInfo("Scene(s) loaded since the save, not part of the state: " + string.Join(", ", added.ToArray()) + ".");
        }

        /// <summary>
        /// Collects the owner's instance fields whose type is randomType, or an array of it.
        /// Constants are skipped. Because GetFields is called without DeclaredOnly, private fields
        /// declared on base classes are not returned. For array fields, Values holds the field's
        /// array object itself, not a copy of it.
        /// </summary>
        private static void CaptureRandomFields(Component owner, Type randomType, MiscModuleState misc)
        {
            foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsLiteral) continue;
                if (field.FieldType == randomType)
                {
                    misc.Randoms.Add(new RandomFieldState { Owner = owner, Field = field, Value = field.GetValue(owner) });
                }
                else if (field.FieldType.IsArray && field.FieldType.GetElementType() == randomType)
                {
                    misc.Randoms.Add(new RandomFieldState { Owner = owner, Field = field, IsArray = true, Values = field.GetValue(owner) as Array });
                }
            }
        }

        /// <summary>
        /// Searches all loaded assemblies for the type named Unity.Mathematics.Random. The flag is
        /// set before the search, so a failed search is also remembered and later calls return null
        /// at once.
        /// </summary>
        private static Type FindMathRandomType()
        {
            if (_mathRandomSearched) return _mathRandomType;
            _mathRandomSearched = true;
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    Type[] types;
                    try { types = assemblies[a].GetTypes(); }
                    catch (ReflectionTypeLoadException rle) { types = rle.Types; }
                    catch { continue; }
                    if (types == null) continue;
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type t = types[i];
                        if (t == null || t.FullName != "Unity.Mathematics.Random") continue;
                        _mathRandomType = t;
                        return t;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Stores the held input buttons and the clock's physics accumulator, hitstop tick and time
        /// scale under the "Timing" key. Each part is stored only when its source exists.
        /// </summary>
        private void CaptureTiming(Savestate state)
        {
            TimingState ts = new TimingState();

            InputPatcher input = _plugin.Injector;
            if (input != null) { ts.HasInput = true; ts.HeldButtons = input.HeldButtons; }

            TimeController clock = _plugin.Clock;
            if (clock != null)
            {
                ts.HasAccumulator = true;
                ts.PhysicsAccumulator = clock.PhysicsAccumulatorSeconds;
                // This is the gap between frame time and the last fixed step. For example, a time
                // of 10.013 with a fixed time of 10.000 gives a carry of 0.013 seconds.
                ts.GameCarry = Time.timeAsDouble - Time.fixedTimeAsDouble;
                ts.LastTickSteps = clock.LastTickSteps;
                ts.HitstopTickPending = clock.HitstopTickPending;
                ts.HitstopTickSeconds = clock.HitstopTickSeconds;
            }
            ts.TimeScale = Time.timeScale;

            // A failed hitstop capture is logged, and the rest of the timing record is still
            // stored.
            try { ts.Hitstop = TimeControllerHitstopPatch.Capture(); }
            catch (Exception ex) { _plugin.LogWarning("Hitstop capture skipped: " + ex.Message); }

            SetExt(state, "Timing", ts);
        }

        /// <summary>
        /// Of the timing record, only the held buttons are written back here. The restored counter
        /// goes up once whenever a record exists, even when there is no injector to receive the
        /// buttons.
        /// </summary>
        private void RestoreTiming(Savestate state, ref int restored, ref int missing)
        {
            TimingState ts = GetExt<TimingState>(state, "Timing");
            if (ts == null) return;

            if (ts.HasInput)
            {
                InputPatcher input = _plugin.Injector;
                if (input != null)
                {
                    try { input.RestoreHeldState(ts.HeldButtons); }
                    catch (Exception ex) { _plugin.LogWarning("Held input restore skipped: " + ex.Message); }
                }
            }

            restored++;
        }

        // ============================== invokes ==============================

        private void CaptureInvokes(Savestate state)
        {
            // The owners are the live snapshots already in the state, so their PendingInvokes
            // lists are the ones rewritten below.
            List<ComponentSnapshot> owners = CollectInvokeSnapshots(state);
            List<InvokePendingState> list = new List<InvokePendingState>();
            HashSet<string> live = new HashSet<string>(StringComparer.Ordinal);
            // All elapsed times are measured in scaled game time from the same timestamp, so every
            // invoke in one capture shares one clock reading.
            float now = Time.time;

            for (int i = 0; i < owners.Count; i++)
            {
                ComponentSnapshot snap = owners[i];
                if (snap == null || snap.PendingInvokes == null || snap.PendingInvokes.Count == 0) continue;
                Component owner = snap.Component;
                if (owner == null) continue;
                int id = owner.GetInstanceID();

                List<InvokeInfo> kept = new List<InvokeInfo>(snap.PendingInvokes.Count);
                for (int j = 0; j < snap.PendingInvokes.Count; j++)
                {
                    InvokeInfo info = snap.PendingInvokes[j];
                    if (info == null || string.IsNullOrEmpty(info.Name)) continue;

                    // The key joins the owner's instance id and the method name, for example
                    // "12345|Shoot". Two pending invokes of the same method on one owner share one
                    // key and one first-seen time.
                    string key = id + "|" + info.Name;
                    live.Add(key);

                    float declared = info.Delay;
                    // A positive delay from the snapshot is remembered for this key. A zero or
                    // negative delay falls back to the last remembered value, and stays 0 when
                    // none exists.
                    if (declared <= 0f) _invokeDeclaredDelay.TryGetValue(key, out declared);
                    else _invokeDeclaredDelay[key] = declared;

                    float first;
                    bool seenBefore = _invokeFirstSeen.TryGetValue(key, out first);
                    // The first sighting stamps the current time. An invoke seen for the first
                    // time therefore has zero elapsed time, and its whole declared delay remains.
                    if (!seenBefore) { first = now; _invokeFirstSeen[key] = first; }

                    float remaining = 0f;
                    // Remaining time is the declared delay minus the time since first sighting,
                    // clamped at zero. For example, a 2.0 delay first seen at 5.0 and captured at
                    // 6.5 has 0.5 remaining. An unknown delay leaves remaining at 0.
                    if (declared > 0f)
                    {
                        float elapsed = Mathf.Max(0f, now - first);
                        remaining = Mathf.Max(0f, declared - elapsed);
                    }

                    // An overdue invoke is given a small positive delay of 0.008 instead of zero.
                    // Invokes with no known delay keep 0.
                    kept.Add(new InvokeInfo
                    {
                        Name = info.Name,
                        Delay = declared > 0f ? Mathf.Max(remaining, 0.008f) : 0f,
                    });

                    // A parallel record keeps the declared delay, the estimated remaining time,
                    // and whether the estimate came from an earlier sighting, so restore can check
                    // each owner.
                    list.Add(new InvokePendingState
                    {
                        Owner = owner,
                        Name = info.Name,
                        Delay = declared,
                        Remaining = remaining,
                        Observed = seenBefore,
                    });
                }

                // The snapshot's list is replaced, dropping unnamed or null entries and carrying
                // the adjusted delays.
                snap.PendingInvokes = kept;
            }

            // Pruning runs after all owners are processed, so every key seen in this capture
            // survives it.
            PruneInvokeTrace(live);
            SetExt(state, "Invokes", list);
        }

        private void RestoreInvokes(Savestate state, ref int restored, ref int missing)
        {
            List<InvokePendingState> list = GetExt<List<InvokePendingState>>(state, "Invokes");
            if (list == null) return;

            // Restoration is the component restore above; this only verifies each invoke owner survived it.
            for (int i = 0; i < list.Count; i++)
            {
                InvokePendingState e = list[i];
                if (e == null) continue;
                // Each saved entry counts once, as restored when its owner resolves and as missing
                // otherwise. Several invokes on one owner are therefore counted several times.
                Component owner = Resolve(e.Owner);
                if (owner == null) missing++;
                else restored++;
            }
        }

        // ============================== coroutines ==============================

        private void CaptureCoroutines(Savestate state)
        {
            // Records, for each coroutine-holding field of each candidate component, whether the
            // field currently holds a Coroutine, together with a method guessed from the type and
            // field name.
            List<Component> owners = CollectCoroutineComponents(state);
            List<CoroutineFieldState> out_ = new List<CoroutineFieldState>(owners.Count);

            for (int i = 0; i < owners.Count; i++)
            {
                Component owner = owners[i];
                if (owner == null) continue;
                try
                {
                    FieldInfo[] fields = GetCoroutineFields(owner.GetType());
                    for (int f = 0; f < fields.Length; f++)
                    {
                        FieldInfo fi = fields[f];
                        Coroutine co = null;
                        // A field that throws on read is skipped. An exception anywhere else for
                        // an owner skips the rest of that owner without a warning.
                        try { co = fi.GetValue(owner) as Coroutine; } catch { continue; }
                        out_.Add(new CoroutineFieldState
                        {
                            Owner = owner,
                            Field = fi,
                            Method = GuessCoroutineMethod(owner.GetType(), fi.Name),
                            Running = co != null,
                        });
                    }
                }
                catch { }
            }
            SetExt(state, "Coroutines", out_);
        }

        /// <summary>
        /// Only counts results and starts nothing. Entries that were not running count neither way,
        /// and entries whose owner reference compares as null are skipped without counting.
        /// </summary>
        private void RestoreCoroutines(Savestate state, ref int restored, ref int missing)
        {
            List<CoroutineFieldState> list = GetExt<List<CoroutineFieldState>>(state, "Coroutines");
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                CoroutineFieldState e = list[i];
                if (e == null || e.Owner == null) continue;
                Component owner = Resolve(e.Owner);
                if (owner == null) { if (e.Running) missing++; continue; }
                if (e.Running) restored++;
            }
        }

        // ============================== enemy extras ==============================

        private void CaptureEnemies2(Savestate state)
        {
            // Without the identifier type nothing is stored, so RestoreEnemies2 finds no list and
            // does nothing. A null enemy list, by contrast, stores an empty list.
            if (_identifierType == null) return;
            List<EnemyExtraState> list = new List<EnemyExtraState>();
            List<EnemyState> snaps = state.Enemies;
            if (snaps == null) { SetExt(state, "Enemies2", list); return; }

            for (int i = 0; i < snaps.Count; i++)
            {
                EnemyState snap = snaps[i];
                if (snap == null || snap.Lightweight) continue;
                Component id = snap.Identifier;
                if (id == null) continue;
                GameObject root = snap.Root != null ? snap.Root : id.gameObject;
                // Template clones are skipped, so the hidden copies kept for rebuilding never
                // become entries themselves.
                if (root == null || IsTemplateClone(root)) continue;
                try
                {
                    EnemyExtraState e = new EnemyExtraState
                    {
                        Identifier = id,
                        Root = root,
                        DisplayName = CleanObjectName(root.name),
                        Key = id.GetType().Name + "|" + CleanObjectName(root.name),
                        IdentifierType = id.GetType().Name,
                    };
                    // Light capture skips the child, collider and renderer data, but a template is
                    // still fetched or created so the enemy can be rebuilt.
                    if (!_lightCapture)
                    {
                        e.Children = CaptureEnemyChildren(root);
                        e.Colliders = CaptureEnemyColliders(root);
                        e.Renderers = CaptureEnemyRenderers(root);
                    }
                    e.Template = GetOrCreateTemplate(id, root);
                    e.HasTemplate = e.Template != null;
                    list.Add(e);
                }
                catch (Exception ex) { state.Warnings.Add("enemy extra " + id.name + ": " + ex.Message); }
            }
            SetExt(state, "Enemies2", list);
        }

        private void RestoreEnemies2(Savestate state, ref int restored, ref int missing)
        {
            List<EnemyExtraState> list = GetExt<List<EnemyExtraState>>(state, "Enemies2");
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                EnemyExtraState e = list[i];
                if (e == null) continue;
                // An enemy whose identifier no longer resolves is rebuilt from its entry. When
                // that fails it counts as missing, and nothing else is applied to it.
                Component id = Resolve(e.Identifier);
                GameObject root = id != null ? id.gameObject : null;
                if (root == null)
                {
                    root = RebuildEnemy(state, e);
                    if (root == null) { missing++; continue; }
                    id = Resolve(e.Identifier);
                }
                try
                {
                    // Children are restored before colliders and renderers, which are then applied
                    // relative to the root transform.
                    RestoreEnemyChildren(e, root);
                    RestoreEnemyChildColliders(e.Colliders, root.transform);
                    RestoreEnemyChildRenderers(e.Renderers, root.transform);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Enemy child restore skipped: " + ex.Message); }
            }
        }

        // ============================== bosses ==============================

        private void CaptureBosses(Savestate state)
        {
            // Captured is set even when no boss objects exist, so restore still runs its helper
            // sweep for a state saved with no bosses.
            BossModuleState b = new BossModuleState { Captured = true };
            for (int t = 0; t < BossIntroTypeNames.Length; t++)
            {
                Type type = _bridge.FindType(BossIntroTypeNames[t]);
                if (type == null) continue;
                Object[] objs;
                // Intro components are searched including inactive objects, and each one is
                // snapshotted in full with the FieldCap limit.
                try { objs = Object.FindObjectsOfType(type, true); } catch { continue; }
                for (int i = 0; i < objs.Length; i++)
                {
                    Component c = objs[i] as Component;
                    if (c == null || IsTemplateClone(c.gameObject)) continue;
                    try
                    {
                        ComponentSnapshot snap = CaptureComponent(c, FieldCap);
                        if (snap != null) b.Intro.Add(snap);
                    }
                    catch (Exception ex) { state.Warnings.Add(c.GetType().Name + ": " + ex.Message); }
                }
            }
            for (int t = 0; t < BossHelperTypeNames.Length; t++)
            {
                Type type = _bridge.FindType(BossHelperTypeNames[t]);
                if (type == null) continue;
                Object[] objs;
                // Helpers are searched without the inactive flag, so only helpers on active
                // objects are found. Each one keeps only its active flag and world position and
                // rotation.
                try { objs = Object.FindObjectsOfType(type); } catch { continue; }
                for (int i = 0; i < objs.Length; i++)
                {
                    Component c = objs[i] as Component;
                    if (c == null || IsTemplateClone(c.gameObject)) continue;
                    GameObject root = c.gameObject;
                    b.Helpers.Add(new BossHelperState
                    {
                        Root = root,
                        TypeName = c.GetType().Name,
                        ActiveSelf = root.activeSelf,
                        Position = root.transform.position,
                        Rotation = root.transform.rotation,
                    });
                }
            }
            SetExt(state, "Bosses", b);
        }

        private void RestoreBosses(Savestate state, ref int restored, ref int missing)
        {
            BossModuleState b = GetExt<BossModuleState>(state, "Bosses");
            if (b == null || !b.Captured) return;

            for (int i = 0; i < b.Intro.Count; i++)
            {
                ComponentSnapshot snap = b.Intro[i];
                if (snap == null) continue;
                // Intro snapshots whose component no longer resolves count as missing and are not
                // restored.
                if (Resolve(snap.Component) == null) { missing++; continue; }
                try { RestoreComponent(snap); restored++; }
                catch (Exception ex) { _plugin.LogWarning("Boss intro restore skipped: " + ex.Message); }
            }

            // Helpers that appeared after the save are removed before the saved helpers get their
            // poses back.
            int removed = SweepBossHelpers(b);
            if (removed > 0)
                _plugin.LogInfo("Savestate removed " + removed + " boss helper(s) spawned after the save.");

            for (int i = 0; i < b.Helpers.Count; i++)
            {
                BossHelperState h = b.Helpers[i];
                // Helpers whose root has been destroyed are skipped without counting.
                if (h == null || h.Root == null) continue;
                try
                {
                    // Position and rotation are world-space values, matching how they were
                    // captured.
                    h.Root.transform.position = h.Position;
                    h.Root.transform.rotation = h.Rotation;
                    if (h.Root.activeSelf != h.ActiveSelf) h.Root.SetActive(h.ActiveSelf);
                }
                catch { }
            }
        }

        // ============================== player extras ==============================

        private void CapturePlayerExtra(Savestate state)
        {
            // Records the player's parent, sibling index, local transform, standing platform and
            // kinematic flag under the "PlayerExtra" key. Nothing is stored when no player exists.
            Component player = _bridge.PlayerComponent;
            if (player == null) return;

            PlayerExtraState e = new PlayerExtraState { HasPlayer = true };
            Transform pt = player.transform;
            e.Parent = pt.parent;
            e.ParentObject = pt.parent != null ? pt.parent.gameObject : null;
            e.SiblingIndex = pt.GetSiblingIndex();
            e.LocalPosition = pt.localPosition;
            e.LocalRotation = pt.localRotation;
            e.LocalScale = pt.localScale;

            // The platform is read from the first of these three field names that gives a non-null
            // transform.
            Transform platform = ReadTransform(player, "currentPlatform") ?? ReadTransform(player, "platform") ?? ReadTransform(player, "movingPlatform");
            e.Platform = platform;
            e.HasPlatform = platform != null;

            Rigidbody rb = _bridge.PlayerRigidbody;
            // IsKinematic is false when the player has no rigidbody.
            e.IsKinematic = rb != null && rb.isKinematic;

            SetExt(state, "PlayerExtra", e);
        }

        /// <summary>
        /// A saved player with no player now counts as missing. A state without a player record
        /// does nothing.
        /// </summary>
        private void RestorePlayerExtra(Savestate state, ref int restored, ref int missing)
        {
            PlayerExtraState e = GetExt<PlayerExtraState>(state, "PlayerExtra");
            if (e == null || !e.HasPlayer) return;
            Component player = _bridge.PlayerComponent;
            if (player == null) { missing++; return; }
            Transform pt = player.transform;
            try
            {
                // A scene unload may have destroyed the saved parent; look for a surviving one instead.
                Transform parent = e.Parent;
                // When no live parent is found, parent stays null and the player is moved to the
                // scene root.
                if (parent != null && !GameBridge.IsAlive(parent)) { parent = null; parent = FindSurvivingParent(e); }

                bool changed = !ReferenceEquals(pt.parent, parent);
                if (changed)
                {
                    // worldPositionStays keeps the world pose through the reparent. The saved
                    // local values assigned just below then set the final pose relative to the new
                    // parent.
                    pt.SetParent(parent, true);
                    // The sibling index is only reapplied after a reparent, and only when it fits
                    // the new parent's child count. The player was the parent's last child just
                    // before, so the count includes it.
                    if (parent != null && e.SiblingIndex >= 0 && e.SiblingIndex < parent.childCount)
                    {
                        try { pt.SetSiblingIndex(e.SiblingIndex); } catch { }
                    }
                }
                pt.localPosition = e.LocalPosition;
                pt.localRotation = e.LocalRotation;
                pt.localScale = e.LocalScale;

                Rigidbody rb = _bridge.PlayerRigidbody;
                if (rb != null)
                {
                    // The kinematic flag is forced only after a reparent, or when the saved state
                    // was kinematic. In other cases the body keeps its current flag.
                    if (changed || e.IsKinematic) rb.isKinematic = e.IsKinematic;
                    // A non-kinematic body is woken so physics resumes at once from the restored
                    // pose.
                    if (!rb.isKinematic) rb.WakeUp();
                }
                restored++;
            }
            catch (Exception ex) { _plugin.LogWarning("Player hierarchy restore skipped: " + ex.Message); }
        }
    }
}
