/*
 * Keeps numbered savestate slots, a start-of-run state, a rolling per-tick history and transient
 * snapshots, all built on Capture and on the Restore path. Capture fills a Savestate through a
 * fixed run of per-area steps. A step that throws becomes a warning in the state instead of ending
 * the capture, and the type lookups those steps need are resolved once through ResolveTypes. Save,
 * Load, RecordHistory, RestoreHistoryBefore and the transient and optimizer methods are thin
 * wrappers that add range, player and kill-plane checks, messages and timing-based light mode.
 * Enemies, doors, projectiles and coins are read through candidate member names and live component
 * references, and their restore methods resolve those references back and write the values.
 * CleanupOrphans reuses the resolved projectile types to destroy projectiles that the restored
 * state does not contain, and OnSceneChanged drops templates, slots and history when the level
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        /// <summary>
        /// Returns "empty" whenever GetSlot yields null. The statics and module-area parts appear
        /// only when their counts are above zero, e.g. "slot 2 @ 12.35s (340 objects, 5 enemies, 3
        /// doors, 0 projectiles)". ScriptTime is formatted with "0.00" in the current culture.
        /// </summary>
        public string SlotSummary(int slot)
        {
            Savestate state = GetSlot(slot);
            if (state == null)
            {
                return "empty";
            }
            return state.Label + " @ " + state.ScriptTime.ToString("0.00") + "s (" + state.ObjectCount + " objects, " + state.Enemies.Count + " enemies, " + state.Doors.Count + " doors, " + state.Projectiles.Count + " projectiles"
                + (state.StaticFields.Count > 0 ? ", " + state.StaticFields.Count + " statics" : string.Empty)
                + (state.Ext.Count > 0 ? ", " + state.Ext.Count + " module areas / " + state.ExtItemCount + " items" : string.Empty) + ")";
        }

        /// <summary>
        /// An out-of-range slot is ignored without any message, whereas Save reports a failure for
        /// the same input.
        /// </summary>
        public void ClearSlot(int slot)
        {
            if (slot >= 0 && slot < SlotCount)
            {
                _slots[slot] = null;
            }
        }

        /// <summary>
        /// Drops every slot, the start state and the rolling history. It leaves the component
        /// templates and the light-history flags untouched; OnSceneChanged handles those around its
        /// call to this method.
        /// </summary>
        public void ClearAll()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                _slots[i] = null;
            }
            StartState = null;
            _history.Clear();
        }

        /// <summary>
        /// These read straight through to the current ring, so both values change when
        /// SetHistoryCapacity builds a new ring.
        /// </summary>
        public int HistoryCount { get { return _history.Count; } }
        public int HistoryCapacity { get { return _history.Capacity; } }

        public void ClearHistory()
        {
            _history.Clear();
        }

        /// <summary>
        /// The request is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000. A new ring
        /// starts empty, so history survives only when the clamped value equals the current
        /// capacity.
        /// </summary>
        public void SetHistoryCapacity(int ticks)
        {
            ticks = Mathf.Clamp(ticks, 1, 1000);
            if (ticks != _history.Capacity)
            {
                _history = new SnapshotRing(ticks);
            }
        }

        /// <summary>
        /// Runs once per recorded tick and reapplies the configured capacity each time, so a
        /// changed setting takes effect on the next tick. Returns false when CaptureTransient
        /// yields null, i.e. when there is no player or the player is below the kill plane.
        /// </summary>
        public bool RecordHistory(int tick)
        {
            if (_plugin.RollingHistoryTicks != null)
            {
                SetHistoryCapacity(_plugin.RollingHistoryTicks.Value);
            }
            // The flag stays set only while this capture runs and is reset in finally, so an
            // exception here cannot leave later slot saves in light mode. While it is set, Capture
            // skips its one-time slow-capture warning.
            _lightCapture = _historyLight;
            Savestate state;
            try { state = CaptureTransient("tick " + tick); }
            finally { _lightCapture = false; }
            if (state == null)
            {
                return false;
            }
            // The tick is stored on the state here. CaptureTransient only puts it into the label,
            // and Light records which mode produced this snapshot.
            state.Tick = tick;
            state.Light = _historyLight;

            // Counts consecutive captures above 30 ms, and any faster capture resets the run to 0.
            // For example, 31, 40, 35, 50 and 33 ms in a row bring the run to 5 on the fifth tick.
            _slowHistoryRun = state.CaptureMilliseconds > 30.0 ? _slowHistoryRun + 1 : 0;
            // The first five-in-a-row run switches history to light mode and restarts the count.
            // If light captures also run slow five times in a row, one more warning is logged and
            // _warnedSlowCapture blocks repeats. Light mode stays on until OnSceneChanged clears
            // it.
            if (!_historyLight && _slowHistoryRun >= 5)
            {
                _historyLight = true;
                _slowHistoryRun = 0;
                _plugin.LogWarning("A history snapshot took " + state.CaptureMilliseconds.ToString("0.0") + " ms; rolling history now skips collection and plain-object fields (slot saves still capture them).");
            }
            else if (_historyLight && !_warnedSlowCapture && _slowHistoryRun >= 5)
            {
                _warnedSlowCapture = true;
                _plugin.LogWarning("A history snapshot took " + state.CaptureMilliseconds.ToString("0.0") + " ms (" + state.ObjectCount + " objects). Stepping may feel slow in this level; lower 'Rolling history ticks' or leave 'Rolling history while playing' off.");
            }

            // A slow snapshot is still kept. Only later captures are affected by the mode change
            // above.
            _history.Push(tick, state);
            return true;
        }

        public SaveResult RestoreHistoryBefore(int tick, out int restoredTick)
        {
            // restoredTick is whatever PopBefore reports. When it returns no state, the call fails
            // with a message and nothing is restored.
            Savestate state = _history.PopBefore(tick, out restoredTick);
            if (state == null)
            {
                return SaveResult.Fail("The rolling history holds no earlier snapshot.");
            }
            return Restore(state);
        }

        // The player moved to another level: the lightweight component templates
        // cached from the old level are useless now.
        public void OnSceneChanged()
        {
            // Templates go first, then every slot, the start state and the history. After that,
            // light mode and the slow run are reset so the new level starts with full captures.
            // The two one-time warning flags are not reset, so those warnings appear at most once
            // per manager.
            ClearTemplates();
            ClearAll();
            _historyLight = false;
            _slowHistoryRun = 0;
        }

        /// <summary>
        /// The slot range is checked before the kill plane, and only the kill-plane refusal is
        /// toasted. Capture always returns a state, so a save whose steps partly failed still
        /// overwrites the slot, and its warning count is added to the message, e.g. "Saved slot 1
        /// (...) in 12.4 ms, 2 warnings.".
        /// </summary>
        public SaveResult Save(int slot)
        {
            if (slot < 0 || slot >= SlotCount)
            {
                return SaveResult.Fail("Slot must be 0-" + (SlotCount - 1) + ".");
            }
            if (_bridge.PlayerBelowKillPlane)
            {
                SaveResult refused = SaveResult.Fail("Refusing savestate: player is below the kill plane (Y " + _bridge.PlayerY.ToString("0.##") + " < " + _plugin.KillPlaneY.Value.ToString("0.##") + ").");
                _plugin.Toast(refused.Message, true);
                return refused;
            }
            Savestate state = Capture("slot " + slot);
            _slots[slot] = state;
            string msg = "Saved slot " + slot + " (" + state.ObjectCount + " objects: " + state.Enemies.Count + " enemies, " + state.Doors.Count + " doors, " + state.Projectiles.Count + " projectiles) in " + state.CaptureMilliseconds.ToString("0.0") + " ms" + (state.Warnings.Count > 0 ? ", " + state.Warnings.Count + " warnings" : string.Empty) + ".";
            _plugin.Toast(msg, false);
            return SaveResult.Ok(msg, state.ObjectCount, 0);
        }

        public SaveResult Load(int slot)
        {
            // An out-of-range slot reaches the same "is empty" path, because only GetSlot's null
            // result is checked here.
            Savestate state = GetSlot(slot);
            if (state == null)
            {
                _plugin.Toast("Slot " + slot + " is empty.", true);
                return SaveResult.Fail("Slot " + slot + " is empty.");
            }
            // Restore's message is toasted either way, and it is shown as an error exactly when
            // Success is false.
            SaveResult result = Restore(state);
            _plugin.Toast(result.Message, !result.Success);
            return result;
        }

        /// <summary>
        /// Without a player, or below the kill plane, StartState is set to null instead of being
        /// left as it was, so an older start state cannot be used for a new run.
        /// </summary>
        public void CaptureStartState(int tick, double time)
        {
            if (_bridge.PlayerComponent == null || _bridge.PlayerBelowKillPlane)
            {
                StartState = null;
                return;
            }
            StartState = Capture("start");
            if (StartState != null)
            {
                // Tick and ScriptTime are taken from the caller, so the start state carries the
                // run's clock rather than a later one.
                StartState.Tick = tick;
                StartState.ScriptTime = time;
                _plugin.LogInfo("Captured start state (" + StartState.ObjectCount + " objects, " + StartState.Enemies.Count + " enemies, " + StartState.Doors.Count + " doors).");
            }
        }

        /// <summary>
        /// Returns null with no toast or log when there is no player or the player is below the
        /// kill plane. Callers such as RecordHistory treat null as nothing captured.
        /// </summary>
        public Savestate CaptureTransient(string label)
        {
            if (_bridge.PlayerComponent == null || _bridge.PlayerBelowKillPlane)
            {
                return null;
            }
            return Capture(label);
        }

        public SaveResult RestoreTransient(Savestate state)
        {
            // A null state, e.g. when CaptureTransient refused, fails with a message and does not
            // call Restore.
            if (state == null)
            {
                return SaveResult.Fail("No transient state was captured.");
            }
            return Restore(state);
        }

        public Savestate CaptureOptimizerMaster(int startTick)
        {
            // The tick is formatted with the invariant culture, so the label reads the same on any
            // locale, e.g. "optim_master@120". Apart from the label, the master is an ordinary
            // transient capture.
            return CaptureTransient("optim_master@" + startTick.ToString(CultureInfo.InvariantCulture));
        }

        public SaveResult RestoreOptimizerMaster(Savestate master)
        {
            return RestoreTransient(master);
        }

        public Savestate Capture(string label)
        {
            // The stopwatch covers type resolution, every capture step, modules and RNG.
            // CaptureMilliseconds, which drives the slow-history logic, therefore measures the
            // whole capture.
            Stopwatch watch = Stopwatch.StartNew();
            Savestate state = new Savestate();
            state.Label = label;
            state.SceneName = _bridge.SceneName;
            state.CreatedUtc = DateTime.UtcNow;
            // Must run before the steps below, because the enemy, projectile, auxiliary and extra
            // captures read the type lists it fills. After the first call it returns at once.
            ResolveTypes();
            state.GameTime = Time.time;
            state.UnscaledTime = Time.unscaledTime;
            state.InputTime = CurrentInputTime();

            // Each area has its own try, so one failing area adds a warning and the rest still
            // run. What a failed step leaves behind depends on where it threw: CapturePlayer
            // assigns state.Player only at its end, so a throw there leaves Player unset.
            try { CapturePlayer(state); } catch (Exception ex) { AddWarning(state, "player", ex); }
            try { CapturePlayerRig(state); } catch (Exception ex) { AddWarning(state, "player rig", ex); }
            try { CaptureVitals(state); } catch (Exception ex) { AddWarning(state, "vitals", ex); }
            try { CaptureLevelElements(state); } catch (Exception ex) { AddWarning(state, "level elements", ex); }
            try { CaptureLoadedParts(state); } catch (Exception ex) { AddWarning(state, "loaded scenes", ex); }
            try { CaptureEnemies(state); } catch (Exception ex) { AddWarning(state, "enemies", ex); }
            try { CaptureDoors(state); } catch (Exception ex) { AddWarning(state, "doors", ex); }
            try { CaptureProjectiles(state); } catch (Exception ex) { AddWarning(state, "projectiles", ex); }
            try { CaptureAuxiliary(state); } catch (Exception ex) { AddWarning(state, "player systems", ex); }
            try { CaptureSceneObjects(state); } catch (Exception ex) { AddWarning(state, "scene objects", ex); }
            try { CaptureExtraComponents(state); } catch (Exception ex) { AddWarning(state, "loose scripts", ex); }
            try { CaptureStaticFields(state); } catch (Exception ex) { AddWarning(state, "static fields", ex); }

            try
            {
                // Entity ids are taken after all object areas, from the same frame's world.
                state.EntityIds = _bridge.Entities.CaptureIds();
            }
            catch (Exception ex)
            {
                AddWarning(state, "entity ids", ex);
            }

            CaptureModules(state);

            try
            {
                state.HasUnityRandomState = true;
                state.UnityRandomState = _rng.CaptureUnityState();
                state.SystemRandoms = _rng.CaptureSystemRandoms();
                state.SystemSeedStream = _rng.SystemSeedStream;
            }
            catch (Exception ex)
            {
                AddWarning(state, "RNG", ex);
            }

            // The slow notice is logged at most once per manager, and only for full captures that
            // exceed SlowCaptureMilliseconds. History captures in light mode never trigger it.
            state.CaptureMilliseconds = watch.Elapsed.TotalMilliseconds;
            if (!_warnedSlowFullCapture && !_lightCapture && state.CaptureMilliseconds > SlowCaptureMilliseconds)
            {
                _warnedSlowFullCapture = true;
                _plugin.LogWarning("Savestate capture took " + state.CaptureMilliseconds.ToString("0.0") + " ms (" + state.ObjectCount + " objects, " + state.Enemies.Count + " enemies, " + state.LevelElements.Count + " map scripts, " + state.LevelAnimators.Count + " map animators). Nothing was left out; this is only a performance notice.");
            }
            return state;
        }

        /// <summary>
        /// Reads the Input System clock. Any exception while reading it yields 0.0, so Capture
        /// never fails on this value.
        /// </summary>
        static double CurrentInputTime()
        {
            try
            {
                return UnityEngine.InputSystem.LowLevel.InputState.currentTime;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// The warning is stored on the state, where Save counts it, and is also logged, in the
        /// form "doors: &lt;message&gt;".
        /// </summary>
        void AddWarning(Savestate state, string area, Exception ex)
        {
            string full = area + ": " + ex.Message;
            state.Warnings.Add(full);
            _plugin.LogWarning("Savestate capture warning: " + full);
        }

        void ResolveTypes()
        {
            // The flag is set before the lookups below. Later calls return immediately even if a
            // lookup in this run threw.
            if (_typesResolved)
            {
                return;
            }
            _typesResolved = true;
            _identifierType = _bridge.FindType("EnemyIdentifier");
            ResolveWorldTypes();
            // Each list is cleared and refilled from its name table, and null lookups are skipped.
            // Projectile and extra types are deduplicated; the auxiliary list adds every type it
            // finds, so two names that resolve to the same type put it in twice.
            _projectileTypes.Clear();
            for (int i = 0; i < ProjectileTypeNames.Length; i++)
            {
                Type type = _bridge.FindType(ProjectileTypeNames[i]);
                if (type != null && !_projectileTypes.Contains(type))
                {
                    _projectileTypes.Add(type);
                }
            }
            _auxiliaryTypes.Clear();
            for (int i = 0; i < AuxiliaryTypeNames.Length; i++)
            {
                Type aux = _bridge.FindType(AuxiliaryTypeNames[i]);
                if (aux != null)
                {
                    _auxiliaryTypes.Add(aux);
                }
            }
            _extraTypes.Clear();
            for (int i = 0; i < ExtraComponentTypeNames.Length; i++)
            {
                Type t = _bridge.FindType(ExtraComponentTypeNames[i]);
                if (t != null && !_extraTypes.Contains(t))
                {
                    _extraTypes.Add(t);
                }
            }
            ResolveStaticFields();
        }

        void CapturePlayer(Savestate state)
        {
            // The player is reached through NewMovement as a Component. If that is null, the step
            // returns and state.Player is not set, which RestorePlayer treats as having no player.
            object movement = _bridge.NewMovement;
            Component pc = movement as Component;
            if (pc == null)
            {
                return;
            }
            PlayerState ps = new PlayerState();
            ps.HasPlayer = true;
            ps.Root = pc.gameObject;
            ps.Transform = pc.transform;
            ps.Movement = pc;
            ps.Position = pc.transform.position;
            ps.Rotation = pc.transform.rotation;
            ps.GunSlot = _bridge.GunSlot;
            ps.GunVariation = _bridge.GunVariation;
            Rigidbody rb = _bridge.PlayerRigidbody;
            if (rb != null)
            {
                ps.Body = CaptureBody(rb);
            }
            // Health, bleed and stamina are read from the first matching candidate member, with 0
            // as the fallback when none matches.
            ps.Health = ReadFloat(movement, HealthNames, 0f);
            ps.HardDamage = ReadFloat(movement, BleedNames, 0f);
            ps.Stamina = ReadFloat(movement, new string[] { "stamina", "staminaMeter", "staminaPoints", "stam" }, 0f);
            ps.Fields = CaptureFields(movement, 64);
            ps.Dead = ReadBool(movement, DeadNames, false);
            // The extra snapshot's field list is dropped because the movement fields are already
            // held in ps.Fields, capped at 64. RestorePlayer applies ps.Fields and then
            // RestoreComponent(ps.Extra).
            ps.Extra = CaptureComponent(pc, FieldCap);
            if (ps.Extra != null)
            {
                ps.Extra.Fields = null;
            }
            ps.Animators = CaptureAnimators(pc.gameObject, 1024, true);
            ps.Agents = CaptureAgents(pc.gameObject, 1);
            float pitch;
            float yaw;
            // The camera angles are stored only when the bridge can supply them; otherwise they
            // keep their defaults.
            if (_bridge.TryGetCameraAngles(out pitch, out yaw))
            {
                ps.CameraPitch = pitch;
                ps.CameraYaw = yaw;
            }
            state.Player = ps;
        }

        void RestorePlayer(Savestate state, ref int restored, ref int missing)
        {
            // A state without a player is skipped without counting as missing. A player reference
            // that no longer resolves counts as one missing.
            PlayerState ps = state.Player;
            if (ps == null || !ps.HasPlayer)
            {
                return;
            }
            Component pc = Resolve(ps.Movement);
            if (pc == null)
            {
                missing++;
                return;
            }
            // The pose is written first, then the body, the fields, the extra component snapshot,
            // the animators and the agents.
            pc.transform.position = ps.Position;
            pc.transform.rotation = ps.Rotation;
            RestoreBody(ps.Body);
            ApplyFields(pc, ps.Fields);
            RestoreComponent(ps.Extra);
            RestoreAnimators(ps.Animators);
            RestoreAgents(ps.Agents);
            restored++;
        }

        void CaptureEnemies(Savestate state)
        {
            if (_identifierType == null)
            {
                return;
            }
            // The second argument includes inactive objects, so disabled enemies are captured too.
            UnityEngine.Object[] objects = UnityEngine.Object.FindObjectsOfType(_identifierType, true);
            for (int i = 0; i < objects.Length; i++)
            {
                Component identifier = objects[i] as Component;
                if (identifier == null)
                {
                    continue;
                }
                GameObject root = identifier.gameObject;
                // Template clones are skipped before being added to EnemyRoots. Every other root
                // is added before the try, so a root whose capture throws is still listed in
                // EnemyRoots but has no EnemyState.
                if (IsTemplateClone(root))
                {
                    continue;
                }
                state.EnemyRoots.Add(root);
                try
                {
                    bool dead = ReadBool(identifier, DeadNames, false);
                    EnemyState enemy = new EnemyState();
                    enemy.Identifier = identifier;
                    enemy.Root = root;
                    enemy.IdentifierType = identifier.GetType().Name;
                    enemy.Position = root.transform.position;
                    enemy.Rotation = root.transform.rotation;
                    enemy.ActiveSelf = root.activeSelf;
                    enemy.Dead = dead;
                    // An enemy is lightweight when it is inactive in the hierarchy or dead. A
                    // lightweight enemy keeps only its pose, active flag, fields, health and
                    // bleed; for example, an active but dead enemy skips references, behaviours,
                    // animators, colliders, particles, agent and body.
                    enemy.Lightweight = !root.activeInHierarchy | dead;
                    enemy.Fields = CaptureFields(identifier, FieldCap);
                    // HasHealth is set only when a health member is found with a non-null value,
                    // so restore leaves health alone for enemies that have none.
                    object health = ReadMember(identifier, HealthNames);
                    if (health != null)
                    {
                        enemy.HasHealth = true;
                        enemy.Health = GameBridge.ToFloat(health, 0f);
                    }
                    enemy.Bleed = ReadFloat(identifier, BleedNames, 0f);
                    if (!enemy.Lightweight)
                    {
                        enemy.References = CaptureReferences(identifier, RefCap);
                        enemy.ListRefs = CaptureListRefs(identifier);
                        enemy.Behaviours = CaptureBehaviours(root, identifier);
                        // The main animator is captured on its own and passed as the exclusion to
                        // CaptureAnimatorsExcept, so it is not stored twice.
                        Animator mainAnimator = FindAnimator(root);
                        enemy.Animator = CaptureAnimator(mainAnimator, true);
                        enemy.ExtraAnimators = CaptureAnimatorsExcept(root, MaxAnimatorsPerEnemy, mainAnimator);
                        enemy.Colliders = CaptureColliders(root, MaxCollidersPerEnemy);
                        enemy.Particles = new List<ParticleSnapshot>();
                        CaptureParticles(root, MaxParticlesPerEnemy, enemy.Particles);
                        NavMeshAgent agent = root.GetComponent<NavMeshAgent>();
                        // Whether the agent existed and whether it was enabled are recorded apart
                        // from CaptureAgent's snapshot, so restore can toggle the component even
                        // without agent data.
                        enemy.HasAgentComponent = agent != null;
                        enemy.AgentEnabled = agent != null && agent.enabled;
                        enemy.Agent = CaptureAgent(agent);
                        Rigidbody body = root.GetComponent<Rigidbody>();
                        if (body != null)
                        {
                            enemy.Body = CaptureBody(body);
                        }
                    }
                    state.Enemies.Add(enemy);
                }
                catch (Exception ex)
                {
                    state.Warnings.Add("enemy " + identifier.name + ": " + ex.Message);
                }
            }
        }

        void RestoreEnemies(Savestate state, ref int restored, ref int missing)
        {
            for (int i = 0; i < state.Enemies.Count; i++)
            {
                EnemyState enemy = state.Enemies[i];
                // An identifier that no longer resolves counts as missing. An enemy whose restore
                // throws is logged and counts as neither restored nor missing.
                Component identifier = Resolve(enemy.Identifier);
                if (identifier == null)
                {
                    missing++;
                    continue;
                }
                try
                {
                    GameObject root = identifier.gameObject;
                    // Active state is applied first, so the component writes below act on the
                    // object in its saved active state. SetActive is called only when the value
                    // differs.
                    if (root.activeSelf != enemy.ActiveSelf)
                    {
                        root.SetActive(enemy.ActiveSelf);
                    }
                    root.transform.position = enemy.Position;
                    root.transform.rotation = enemy.Rotation;
                    ApplyFields(identifier, enemy.Fields);
                    if (enemy.HasHealth)
                    {
                        SetMember(identifier, HealthNames, enemy.Health);
                    }
                    // Dead and bleed are always written back; health is written only when it was
                    // found at capture.
                    SetMember(identifier, DeadNames, enemy.Dead);
                    SetMember(identifier, BleedNames, enemy.Bleed);
                    // Lightweight enemies stop here and still count as restored, since their
                    // detailed parts were never captured.
                    if (enemy.Lightweight)
                    {
                        restored++;
                        continue;
                    }
                    RestoreBody(enemy.Body);
                    ApplyReferences(identifier, enemy.References);
                    RestoreListRefs(identifier, enemy.ListRefs);
                    RestoreBehaviours(enemy.Behaviours);
                    RestoreAnimator(enemy.Animator);
                    RestoreAnimators(enemy.ExtraAnimators);
                    RestoreColliders(enemy.Colliders);
                    RestoreParticles(enemy.Particles);
                    // The agent's enabled flag is restored only if the enemy had an agent at
                    // capture and still has one now. The setter's exceptions are swallowed so
                    // RestoreAgent still runs.
                    if (enemy.HasAgentComponent)
                    {
                        NavMeshAgent agent = root.GetComponent<NavMeshAgent>();
                        if (agent != null && agent.enabled != enemy.AgentEnabled)
                        {
                            try { agent.enabled = enemy.AgentEnabled; } catch { }
                        }
                    }
                    RestoreAgent(enemy.Agent);
                    restored++;
                }
                catch (Exception ex)
                {
                    _plugin.LogWarning("Enemy restore skipped: " + ex.Message);
                }
            }
        }

        List<ComponentSnapshot> CaptureBehaviours(GameObject root, Component identifier)
        {
            List<ComponentSnapshot> list = new List<ComponentSnapshot>(8);
            // Includes inactive children. The loop stops once the list reaches
            // MaxBehavioursPerEnemy.
            MonoBehaviour[] all = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < all.Length && list.Count < MaxBehavioursPerEnemy; i++)
            {
                MonoBehaviour behaviour = all[i];
                // The object casts compare references directly instead of going through Unity's
                // overloaded equality, to skip the identifier itself.
                if (behaviour == null || (object)behaviour == (object)identifier)
                {
                    continue;
                }
                Type t = behaviour.GetType();
                // Only game scripts are kept, and the type named EnemyIdentifierIdentifier is left
                // out even when it is a game script.
                if (!IsGameScript(t) || t.Name == "EnemyIdentifierIdentifier")
                {
                    continue;
                }
                ComponentSnapshot snap = CaptureComponent(behaviour, FieldCap);
                if (snap != null)
                {
                    list.Add(snap);
                }
            }
            // The cap note is raised whenever the list reaches the limit, including when exactly
            // that many scripts existed.
            if (list.Count >= MaxBehavioursPerEnemy)
            {
                NoteCap("scripts per enemy", MaxBehavioursPerEnemy);
            }
            return list;
        }

        static void RestoreBehaviours(List<ComponentSnapshot> behaviours)
        {
            // Null is tolerated, e.g. for lightweight enemies whose behaviour list was never
            // filled.
            if (behaviours == null)
            {
                return;
            }
            for (int i = 0; i < behaviours.Count; i++)
            {
                RestoreComponent(behaviours[i]);
            }
        }

        void CaptureDoors(Savestate state)
        {
            // The door type is looked up on every capture; it is not part of ResolveTypes. If it
            // is not found, no doors are captured.
            Type doorType = _bridge.FindType("Door");
            if (doorType == null)
            {
                return;
            }
            UnityEngine.Object[] objects = UnityEngine.Object.FindObjectsOfType(doorType, true);
            for (int i = 0; i < objects.Length; i++)
            {
                Component door = objects[i] as Component;
                if (door == null)
                {
                    continue;
                }
                GameObject root = door.gameObject;
                // Objects whose scene is not valid are skipped, so only doors placed in a scene
                // are saved.
                if (!root.scene.IsValid())
                {
                    continue;
                }
                try
                {
                    DoorState ds = new DoorState();
                    ds.Door = door;
                    ds.Root = root;
                    ds.Position = root.transform.position;
                    ds.Rotation = root.transform.rotation;
                    ds.Open = GetBool(door, "open");
                    ds.Locked = GetBool(door, "locked");
                    ds.FullyOpened = GetBool(door, "isFullyOpened");
                    ds.FullyClosed = GetBool(door, "isFullyClosed");
                    ds.InPos = GetBool(door, "inPos");
                    ds.Requests = GetInt(door, "requests");
                    ds.OpenLocks = GetInt(door, "openLocks");
                    ds.TargetPos = GetVector3(door, "targetPos");
                    // The body comes from the door's "rb" member, falling back to a Rigidbody on
                    // the door's own object. RestoreDoors repeats the same lookup.
                    Rigidbody rb = GetReference<Rigidbody>(door, "rb");
                    if (rb == null)
                    {
                        rb = door.GetComponent<Rigidbody>();
                    }
                    if (rb != null)
                    {
                        ds.HasRigidbody = true;
                        ds.RigidbodyKinematic = rb.isKinematic;
                        ds.RigidbodyPosition = rb.position;
                        ds.RigidbodyRotation = rb.rotation;
                    }
                    // Each optional part sets its Has flag, so restore touches only the parts that
                    // existed at capture.
                    GameObject noPass = GetReference<GameObject>(door, "noPass");
                    if (noPass != null)
                    {
                        ds.HasNoPass = true;
                        ds.NoPassActive = noPass.activeSelf;
                    }
                    NavMeshObstacle obstacle = GetReference<NavMeshObstacle>(door, "nmo");
                    if (obstacle != null)
                    {
                        ds.HasObstacle = true;
                        ds.ObstacleEnabled = obstacle.enabled;
                    }
                    Light openLight = GetReference<Light>(door, "openLight");
                    if (openLight != null)
                    {
                        ds.HasLight = true;
                        ds.LightEnabled = openLight.enabled;
                    }
                    foreach (Animator handleAnimator in GetReferenceArray<Animator>(door, "doorHandles"))
                    {
                        AnimatorState handle = CaptureAnimator(handleAnimator, false);
                        if (handle != null)
                        {
                            ds.Handles.Add(handle);
                        }
                    }
                    CaptureDoorExtras(ds, door);
                    CaptureDoorVisuals(ds, door);
                    state.Doors.Add(ds);
                }
                catch (Exception ex)
                {
                    state.Warnings.Add("door " + door.name + ": " + ex.Message);
                }
            }
        }

        void RestoreDoors(Savestate state, ref int restored, ref int missing)
        {
            for (int i = 0; i < state.Doors.Count; i++)
            {
                DoorState ds = state.Doors[i];
                // Unresolved doors count as missing. A door whose restore throws is logged and
                // counts as neither restored nor missing.
                Component door = Resolve(ds.Door);
                if (door == null)
                {
                    missing++;
                    continue;
                }
                try
                {
                    door.transform.position = ds.Position;
                    door.transform.rotation = ds.Rotation;
                    // Extras are applied after the transform and before the body, fields and
                    // visuals.
                    RestoreDoorExtras(ds);
                    Rigidbody rb = GetReference<Rigidbody>(door, "rb");
                    if (rb == null)
                    {
                        rb = door.GetComponent<Rigidbody>();
                    }
                    if (rb != null)
                    {
                        rb.isKinematic = ds.RigidbodyKinematic;
                        rb.position = ds.RigidbodyPosition;
                        rb.rotation = ds.RigidbodyRotation;
                        // This reads isKinematic after it was just restored. A non-kinematic door
                        // body is reset to zero velocity and woken, so it starts from rest at the
                        // saved pose, because velocities are not part of DoorState.
                        if (!rb.isKinematic)
                        {
                            rb.velocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                            rb.WakeUp();
                        }
                    }
                    SetBool(door, "open", ds.Open);
                    SetBool(door, "locked", ds.Locked);
                    SetBool(door, "isFullyOpened", ds.FullyOpened);
                    SetBool(door, "isFullyClosed", ds.FullyClosed);
                    SetBool(door, "inPos", ds.InPos);
                    SetInt(door, "requests", ds.Requests);
                    SetInt(door, "openLocks", ds.OpenLocks);
                    SetVector3(door, "targetPos", ds.TargetPos);
                    if (ds.HasNoPass)
                    {
                        GameObject noPass = GetReference<GameObject>(door, "noPass");
                        if (noPass != null)
                        {
                            noPass.SetActive(ds.NoPassActive);
                        }
                    }
                    if (ds.HasObstacle)
                    {
                        NavMeshObstacle obstacle = GetReference<NavMeshObstacle>(door, "nmo");
                        if (obstacle != null)
                        {
                            obstacle.enabled = ds.ObstacleEnabled;
                        }
                    }
                    if (ds.HasLight)
                    {
                        Light openLight = GetReference<Light>(door, "openLight");
                        if (openLight != null)
                        {
                            openLight.enabled = ds.LightEnabled;
                        }
                    }
                    // Handle animators are restored in the order they were captured.
                    for (int h = 0; h < ds.Handles.Count; h++)
                    {
                        RestoreAnimator(ds.Handles[h]);
                    }
                    RestoreDoorVisuals(ds, door);
                    restored++;
                }
                catch (Exception ex)
                {
                    _plugin.LogWarning("Door restore skipped: " + ex.Message);
                }
            }
        }

        void CaptureProjectiles(Savestate state)
        {
            // Holds root instance ids, so a root that carries two projectile components is
            // recorded once, under the first type that finds it.
            HashSet<int> seen = new HashSet<int>();
            for (int t = 0; t < _projectileTypes.Count; t++)
            {
                UnityEngine.Object[] objects;
                try
                {
                    // This overload leaves out inactive objects, and the activeInHierarchy check
                    // below also drops those under inactive parents. If the lookup for one type
                    // throws, only that type is skipped.
                    objects = UnityEngine.Object.FindObjectsOfType(_projectileTypes[t]);
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < objects.Length; i++)
                {
                    Component component = objects[i] as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    GameObject root = component.gameObject;
                    if (!root.activeInHierarchy)
                    {
                        continue;
                    }
                    if (!seen.Add(root.GetInstanceID()))
                    {
                        continue;
                    }
                    try
                    {
                        ProjectileState ps = new ProjectileState();
                        ps.Component = component;
                        ps.Root = root;
                        ps.TypeName = component.GetType().Name;
                        ps.Position = root.transform.position;
                        ps.Rotation = root.transform.rotation;
                        ps.LocalScale = root.transform.localScale;
                        // Counters and lifetime are read from the first matching candidate name,
                        // with 0 as the fallback, e.g. a component with only "bounces" = 2 gives
                        // Ricochets 2.
                        ps.Ricochets = ReadInt(component, new string[] { "ricochets", "ricochet", "bounceCount", "bounces" }, 0);
                        ps.HitTimes = ReadInt(component, new string[] { "hitTimes", "hits", "hitAmount" }, 0);
                        ps.Lifetime = ReadFloat(component, new string[] { "timeToDelete", "life", "lifetime", "lifeTime", "timer" }, 0f);
                        ps.Fields = CaptureFields(component, 48);
                        Rigidbody rb = root.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            ps.Body = CaptureBody(rb);
                        }
                        ps.ComponentType = component.GetType();
                        ps.PrefabName = CleanObjectName(root.name);
                        ps.References = CaptureReferences(component, RefCap);
                        // Each captured projectile gets a template through GetOrCreateTemplate,
                        // together with its cleaned prefab name and component type.
                        ps.Template = GetOrCreateTemplate(component, root);
                        ps.ListRefs = CaptureListRefs(component);
                        // Coins match by exact type name and get extra state from CaptureCoin.
                        if (ps.TypeName == "Coin")
                        {
                            ps.Coin = CaptureCoin(component, root);
                        }
                        state.Projectiles.Add(ps);
                        // The instance id and the root are both recorded; CleanupOrphans checks
                        // both to decide what to keep.
                        state.ProjectileIds.Add(root.GetInstanceID());
                        state.ProjectileRoots.Add(root);
                    }
                    catch (Exception ex)
                    {
                        state.Warnings.Add("projectile " + component.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        CoinState CaptureCoin(Component coin, GameObject root)
        {
            CoinState snapshot = new CoinState();
            snapshot.Timer = ReadFloat(coin, CoinState.TimerNames, 0f);
            snapshot.Hits = ReadInt(coin, CoinState.HitNames, 0);
            snapshot.Shot = ReadBool(coin, CoinState.ShotNames, false);
            snapshot.Splittable = ReadBool(coin, CoinState.SplitNames, false);
            snapshot.Alt = ReadBool(coin, CoinState.AltNames, false);
            // Only a target that is a UnityEngine.Object is kept; any other value becomes null.
            snapshot.Target = ReadMember(coin, CoinState.TargetNames) as UnityEngine.Object;
            // The collider is looked up on the coin's own root, and its values are stored only
            // when one exists.
            SphereCollider target = root.GetComponent<SphereCollider>();
            if (target != null)
            {
                snapshot.HasCollider = true;
                snapshot.ColliderEnabled = target.enabled;
                snapshot.ColliderRadius = target.radius;
                snapshot.ColliderCenter = target.center;
            }
            return snapshot;
        }

        void ApplyCoin(Component coin, CoinState state)
        {
            // A null coin or null snapshot is ignored. Write errors are logged and stop the rest
            // of this coin's restore.
            if (coin == null || state == null)
            {
                return;
            }
            try
            {
                SetMember(coin, CoinState.TimerNames, state.Timer);
                SetMember(coin, CoinState.HitNames, state.Hits);
                SetMember(coin, CoinState.ShotNames, state.Shot);
                SetMember(coin, CoinState.SplitNames, state.Splittable);
                SetMember(coin, CoinState.AltNames, state.Alt);
                // A null saved target is not written, so the coin keeps whatever target it
                // currently has.
                if (state.Target != null)
                {
                    SetMember(coin, CoinState.TargetNames, state.Target);
                }
                SphereCollider target = coin.GetComponent<SphereCollider>();
                // Radius and center are set before enabled, and only when a SphereCollider exists
                // now and existed at capture.
                if (target != null && state.HasCollider)
                {
                    target.radius = state.ColliderRadius;
                    target.center = state.ColliderCenter;
                    target.enabled = state.ColliderEnabled;
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Coin restore skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys every live, active projectile root of the resolved types that the state does
        /// not contain, except those under the player's transform, then calls SweepSpawnedObjects.
        /// Object.Destroy is deferred to the end of the frame, so these objects are still in the
        /// scene when this method returns.
        /// </summary>
        void CleanupOrphans(Savestate state)
        {
            HashSet<int> processed = new HashSet<int>();
            Component pc = _bridge.PlayerComponent;
            Transform player = pc != null ? pc.transform : null;
            System.Collections.Generic.HashSet<GameObject> savedRoots = new System.Collections.Generic.HashSet<GameObject>();
            for (int i = 0; i < state.Projectiles.Count; i++)
            {
                if (state.Projectiles[i].Root != null)
                {
                    savedRoots.Add(state.Projectiles[i].Root);
                }
            }
            for (int t = 0; t < _projectileTypes.Count; t++)
            {
                UnityEngine.Object[] objects;
                try
                {
                    objects = UnityEngine.Object.FindObjectsOfType(_projectileTypes[t]);
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < objects.Length; i++)
                {
                    Component component = objects[i] as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    GameObject root = component.gameObject;
                    int id = root.GetInstanceID();
                    // A root is kept when it matches the saved roots by reference or by instance
                    // id. The processed set keeps a root with several projectile components from
                    // being destroyed twice.
                    if (savedRoots.Contains(root) || state.ProjectileIds.Contains(id) || !processed.Add(id))
                    {
                        continue;
                    }
                    // Objects parented under the player are never destroyed here, even when the
                    // state does not contain them.
                    if (player != null && root.transform.IsChildOf(player))
                    {
                        continue;
                    }
                    UnityEngine.Object.Destroy(root);
                }
            }
            SweepSpawnedObjects(state);
        }
    }
}
