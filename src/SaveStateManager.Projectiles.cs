/*
 * Restores a saved snapshot into the live scene and holds the capture/restore helpers for its
 * parts. Restore checks the scene, records how far the clocks have moved since the save, then runs
 * each restore step in a fixed order, each inside its own try/catch. Projectiles whose objects are
 * gone are rebuilt from inactive template copies that GetOrCreateTemplate keeps per scene.
 * Rigidbody, NavMeshAgent and Animator snapshots are captured and re-applied by paired helpers.
 * Reflection helpers sort field types into plain-copy structs, deep-save candidates and native
 * handles, and cache each result per type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        /// <summary>
        /// Works in two passes. The first puts back or respawns each projectile and records its
        /// live component at the same index as its saved entry. The second restores list references
        /// only once every projectile exists, so lists that point at other projectiles can reach
        /// respawned ones too. The counters are shared with the other restore steps in Restore.
        /// </summary>
        private void RestoreProjectiles(Savestate state, ref int restored, ref int missing, ref int respawned)
        {
            // Indexed like state.Projectiles; an entry stays null when its projectile was neither
            // found nor respawned, and the second pass skips it.
            Component[] components = new Component[state.Projectiles.Count];
            for (int i = 0; i < state.Projectiles.Count; i++)
            {
                ProjectileState projectile = state.Projectiles[i];
                // The saved component reference goes through Resolve; a null result means the
                // original object is gone, so a respawn is tried.
                Component component = Resolve(projectile.Component);
                if (component == null)
                {
                    component = RespawnProjectile(state, projectile);
                    if (component == null)
                    {
                        missing++;
                        continue;
                    }

                    // A respawned projectile already had its transform, fields, references, coin
                    // data and body set inside RespawnProjectile, so the in-place restore below is
                    // skipped. It counts as both respawned and restored.
                    components[i] = component;
                    respawned++;
                    restored++;
                    continue;
                }

                components[i] = component;
                try
                {
                    // Transform comes first, then fields, then references, then physics, then coin
                    // data. An exception at any step skips the rest for this projectile only, and
                    // it is counted neither as restored nor as missing.
                    component.transform.position = projectile.Position;
                    component.transform.rotation = projectile.Rotation;
                    component.transform.localScale = projectile.LocalScale;
                    ApplyFields(component, projectile.Fields);
                    ApplyReferences(component, projectile.References);
                    RestoreBody(projectile.Body);
                    ApplyCoin(component, projectile.Coin);
                    restored++;
                }
                catch (Exception error)
                {
                    _plugin.LogWarning("Projectile restore skipped: " + error.Message);
                }
            }

            // Second pass over the same indices as the first.
            for (int i = 0; i < state.Projectiles.Count; i++)
            {
                if (components[i] != null)
                {
                    RestoreListRefs(components[i], state.Projectiles[i].ListRefs);
                }
            }
        }

        /// <summary>
        /// Rebuilds a projectile from its stored template and returns its component, or null when
        /// there is no template or type, instantiation fails, or the copy lacks that component. On
        /// success it writes the new component and root back into the saved entry and adds the root
        /// and its instance ID to the state's tracking lists. A later restore of the same state
        /// therefore resolves to the new object.
        /// </summary>
        private Component RespawnProjectile(Savestate state, ProjectileState projectile)
        {
            if (projectile.Template == null || projectile.ComponentType == null)
            {
                return null;
            }

            GameObject root;
            try
            {
                root = UnityEngine.Object.Instantiate(projectile.Template);
            }
            catch (Exception error)
            {
                _plugin.LogWarning("Projectile respawn failed: " + error.Message);
                return null;
            }

            // Falls back to the type name when no prefab name was saved.
            root.name = string.IsNullOrEmpty(projectile.PrefabName) ? projectile.TypeName : projectile.PrefabName;
            root.transform.position = projectile.Position;
            root.transform.rotation = projectile.Rotation;
            root.transform.localScale = projectile.LocalScale;

            // The template keeps the hierarchy it was copied from, so the saved component type is
            // looked up on the copy's root. A copy without it is destroyed rather than left
            // half-built.
            Component component = root.GetComponent(projectile.ComponentType);
            if (component == null)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }

            // Fields are written twice. The first pass runs while the copy is still inactive, so
            // code that runs on activation already sees the saved values. The second pass after
            // SetActive puts back anything that activation changed.
            ApplyFields(component, projectile.Fields);
            ApplyReferences(component, projectile.References);
            root.SetActive(true);
            ApplyFields(component, projectile.Fields);
            ApplyReferences(component, projectile.References);
            ApplyCoin(component, projectile.Coin);

            try
            {
                // Hands the added RespawnFinalizer a closure that can write the same fields,
                // references and coin data again. The closure captures the component and the saved
                // lists in locals and does nothing if the component has been destroyed. Any
                // failure while adding it is ignored, and the respawn still succeeds.
                RespawnFinalizer finalizer = root.AddComponent<RespawnFinalizer>();
                Component target = component;
                List<FieldState> fields = projectile.Fields;
                List<ObjectFieldState> references = projectile.References;
                CoinState coin = projectile.Coin;
                finalizer.Reapply = delegate
                {
                    if (target == null)
                    {
                        return;
                    }

                    ApplyFields(target, fields);
                    ApplyReferences(target, references);
                    ApplyCoin(target, coin);
                };
            }
            catch
            {
            }

            projectile.Component = component;
            projectile.Root = root;
            state.ProjectileRoots.Add(root);
            state.ProjectileIds.Add(root.GetInstanceID());

            // The saved body snapshot is repointed at the new Rigidbody so later restores of this
            // state drive the live body. Velocities are only written when the restored body is
            // non-kinematic.
            Rigidbody body = root.GetComponent<Rigidbody>();
            if (body != null && projectile.Body != null)
            {
                projectile.Body.Body = body;
                try
                {
                    body.isKinematic = projectile.Body.IsKinematic;
                    if (!body.isKinematic)
                    {
                        body.velocity = projectile.Body.Velocity;
                        body.angularVelocity = projectile.Body.AngularVelocity;
                        body.WakeUp();
                    }
                }
                catch
                {
                }
            }

            return component;
        }

        /// <summary>
        /// Returns an inactive, scene-independent copy of a projectile's root for later respawning,
        /// or null when the respawn option is off or copying fails. Copies are cached per scene
        /// under the component type name plus the cleaned object name. For example, Projectile on
        /// "Grenade(Clone)" gives the key "Projectile|Grenade", so every clone of one prefab shares
        /// one template.
        /// </summary>
        private GameObject GetOrCreateTemplate(Component component, GameObject root)
        {
            // A missing config entry is treated the same as the option being off.
            if (_plugin.RespawnDynamicObjects == null || !_plugin.RespawnDynamicObjects.Value)
            {
                return null;
            }

            // On the first call after a scene change, every stored template is destroyed so
            // templates never outlive the scene they came from.
            if (!string.Equals(_templateScene, _bridge.SceneName, StringComparison.Ordinal))
            {
                ClearTemplates();
                _templateScene = _bridge.SceneName;
            }

            string key = component.GetType().Name + "|" + CleanObjectName(root.name);
            GameObject existing;
            // A cached template can be destroyed outside this cache; the Unity null check catches
            // that, and a fresh copy replaces it.
            if (_templates.TryGetValue(key, out existing) && existing != null)
            {
                return existing;
            }

            try
            {
                // Instantiating under the inactive holder keeps the copy from becoming active
                // before SetActive(false). It is then moved to the scene root, keeping its world
                // pose, because DontDestroyOnLoad needs a root object.
                GameObject template = UnityEngine.Object.Instantiate(root, TemplateHolder().transform, true);
                template.name = "[TAS template] " + key;
                template.SetActive(false);
                template.transform.SetParent(null, true);
                UnityEngine.Object.DontDestroyOnLoad(template);
                _templates[key] = template;
                return template;
            }
            catch (Exception error)
            {
                _plugin.LogWarning("Could not store template for " + key + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Lazily creates one inactive, persistent parent that templates are instantiated under; it
        /// is recreated if it has been destroyed.
        /// </summary>
        private GameObject TemplateHolder()
        {
            if (_templateHolder == null)
            {
                _templateHolder = new GameObject("[TAS template holder]");
                _templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
            }

            return _templateHolder;
        }

        /// <summary>
        /// Also resets the remembered scene, so the next GetOrCreateTemplate call takes the
        /// scene-change branch and records the current scene again.
        /// </summary>
        private void ClearTemplates()
        {
            foreach (KeyValuePair<string, GameObject> pair in _templates)
            {
                if (pair.Value != null)
                {
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }

            _templates.Clear();
            _templateScene = string.Empty;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims it, so "Coin (Clone)(Clone)" becomes
        /// "Coin". A null or empty name becomes "object".
        /// </summary>
        private static string CleanObjectName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "object";
            }

            int marker = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return marker < 0 ? name : name.Substring(0, marker).Trim();
        }
        /// <summary>
        /// Snapshots one instance of each auxiliary type: the first object FindObjectOfType
        /// returns, with at most 32 fields and RefCap references. Types with no live instance, or
        /// whose lookup throws, are skipped silently. A failure while capturing is stored in the
        /// state's warnings instead.
        /// </summary>
        private void CaptureAuxiliary(Savestate state)
        {
            for (int i = 0; i < _auxiliaryTypes.Count; i++)
            {
                UnityEngine.Object target;
                try
                {
                    target = UnityEngine.Object.FindObjectOfType(_auxiliaryTypes[i]);
                }
                catch
                {
                    continue;
                }

                Component component = target as Component;
                if (component == null)
                {
                    continue;
                }

                try
                {
                    state.Systems.Add(new AuxiliaryState
                    {
                        Component = component,
                        TypeName = component.GetType().Name,
                        Fields = CaptureFields(component, 32),
                        References = CaptureReferences(component, RefCap)
                    });
                }
                catch (Exception error)
                {
                    state.Warnings.Add(component.GetType().Name + ": " + error.Message);
                }
            }
        }

        /// <summary>
        /// Writes saved fields and references back onto each auxiliary component that still
        /// resolves. Components that no longer exist count as missing.
        /// </summary>
        private void RestoreSystems(Savestate state, ref int restored, ref int missing)
        {
            for (int i = 0; i < state.Systems.Count; i++)
            {
                AuxiliaryState saved = state.Systems[i];
                Component component = Resolve(saved.Component);
                if (component == null)
                {
                    missing++;
                    continue;
                }

                ApplyFields(component, saved.Fields);
                ApplyReferences(component, saved.References);
                // A CrateCounter gets its UpdateDisplay method called after its fields change, so
                // it shows the restored values.
                if (saved.TypeName == "CrateCounter")
                {
                    TryInvoke(component, "UpdateDisplay");
                }

                restored++;
            }
        }

        /// <summary>
        /// Applies a savestate to the current scene and reports counts of restored, respawned and
        /// missing objects. It fails early on a null state or a scene mismatch. A state with an
        /// empty scene name skips that check.
        /// </summary>
        public SaveResult Restore(Savestate state)
        {
            if (state == null)
            {
                return SaveResult.Fail("Savestate is null.");
            }

            if (!string.IsNullOrEmpty(state.SceneName) && state.SceneName != _bridge.SceneName)
            {
                return SaveResult.Fail(
                    "Savestate was made in scene '" + state.SceneName +
                    "' but the current scene is '" + _bridge.SceneName + "'. Load it in the same scene.");
            }

            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int restored = 0;
            int missing = 0;
            int respawned = 0;

            // Offsets between now and save time. For example, a save at game time 10 loaded at
            // game time 25 gives a delta of 15. A saved unscaled or input time of exactly zero is
            // taken as not recorded and gives a delta of 0.
            _restoreTimeDelta = Time.time - state.GameTime;
            _restoreUnscaledDelta = state.UnscaledTime != 0f
                ? Time.unscaledTime - state.UnscaledTime
                : 0f;
            _restoreInputDelta = state.InputTime != 0.0
                ? CurrentInputTime() - state.InputTime
                : 0.0;
            // Orphan cleanup runs unless its config entry exists and is off.
            bool cleanup = _plugin.SavestateCleanupSpawned == null || _plugin.SavestateCleanupSpawned.Value;

            RunPreRestore(state);
            // Level structure first so everything restored after is aware of it.
            try { RestoreLevelElements(state, ref restored, ref missing); }
            catch (Exception e) { _plugin.LogWarning("Savestate level restore skipped: " + e.Message); }
            // Each step has its own try/catch, so one failing step is logged and the steps after
            // it still run. The player is revived before the rig and player state are written.
            try { RevivePlayerIfDead(state); }
            catch (Exception e) { _plugin.LogWarning("Savestate revive skipped: " + e.Message); }
            try { RestorePlayerRig(state); }
            catch (Exception e) { _plugin.LogWarning("Savestate player rig restore skipped: " + e.Message); }
            try { RestorePlayer(state, ref restored, ref missing); }
            catch (Exception e) { _plugin.LogWarning("Savestate player restore skipped: " + e.Message); }
            try { RestoreVitals(state); }
            catch (Exception e) { _plugin.LogWarning("Savestate vitals restore skipped: " + e.Message); }
            // Cleanup runs before enemies are restored, so the enemy restore starts from a scene
            // with the extra spawned objects removed.
            if (cleanup) { try { CleanupOrphans(state); }
                catch (Exception e) { _plugin.LogWarning("Savestate orphan cleanup skipped: " + e.Message); }
                try { CleanupEnemyOrphans(state); }
                catch (Exception e) { _plugin.LogWarning("Savestate enemy cleanup skipped: " + e.Message); }
            }
            try { RestoreEnemies(state, ref restored, ref missing); }
            catch (Exception e) { _plugin.LogWarning("Savestate enemy restore skipped: " + e.Message); }
            // Entity IDs are put back after enemies and before doors, projectiles and other
            // scripts are restored.
            try { _bridge.Entities.RestoreIds(state.EntityIds); }
            catch (Exception e) { _plugin.LogWarning("Savestate entity ID restore skipped: " + e.Message); }
            try
            {
                RestoreDoors(state, ref restored, ref missing);
            }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate door restore skipped: " + error.Message);
            }
            try
            {
                RestoreProjectiles(state, ref restored, ref missing, ref respawned);
            }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate projectile restore skipped: " + error.Message);
            }
            try { RestoreSystems(state, ref restored, ref missing); }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate system restore skipped: " + error.Message);
            }
            try { RestoreExtraComponents(state, ref restored, ref missing); }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate loose script restore skipped: " + error.Message);
            }
            try { RestoreStaticFields(state); }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate static field restore skipped: " + error.Message);
            }
            // Pushes every transform written above into the physics scene before the loaded-parts
            // check and anything after it queries physics.
            Physics.SyncTransforms();
            try { RestoreLoadedParts(state, ref missing); }
            catch (Exception error)
            {
                _plugin.LogWarning("Savestate loaded-parts check skipped: " + error.Message);
            }
            // Camera pitch and yaw are set after the player and physics restores.
            _bridge.SetCameraAngles(state.Player.CameraPitch, state.Player.CameraYaw);
            try { RestorePlayerEffects(state); }
            catch (Exception e) { _plugin.LogWarning("Savestate effects restore skipped: " + e.Message); }
            RestoreModules(state, ref restored, ref missing);
            // When the saved hitstop cannot be restored and a reset callback is set, hitstop is
            // reset.
            if (!RestoreHitstop(state) && ResetHitstop != null)
            {
                ResetHitstop();
            }

            // Random state is written near the end, after every object restore, so random calls
            // made by the steps above do not move the restored streams.
            if (state.HasUnityRandomState)
            {
                _rng.RestoreUnityState(state.UnityRandomState);
                _rng.SystemSeedStream = state.SystemSeedStream;
            }
            // System.Random instances are restored whether or not a Unity random state was saved.
            int systemRestored = _rng.RestoreSystemRandoms(state.SystemRandoms);

            RunPostRestore(state);

            stopwatch.Stop();
            // ScriptTime is shown with two decimals and elapsed time with one, e.g. "Loaded A from
            // 12.34s: 80 objects restored, 2 respawned, 1 missing, 3 System.Random restored, 4.5
            // ms."
            string message = "Loaded " + state.Label +
                       " from " + state.ScriptTime.ToString("0.00") + "s: " +
                       restored + " objects restored, " + respawned + " respawned, " +
                       missing + " missing, " + systemRestored + " System.Random restored, " +
                       stopwatch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms.";
            _plugin.LogInfo(message);

            return SaveResult.Ok(message, restored, missing);
        }

        /// <summary>
        /// Records the body's physics settings. Velocity, angular velocity and sleep state are only
        /// read from non-kinematic bodies and stay at their defaults otherwise.
        /// </summary>
        private static BodyState CaptureBody(Rigidbody body)
        {
            if (body == null)
            {
                return null;
            }

            BodyState snapshot = new BodyState
            {
                Body = body,
                IsKinematic = body.isKinematic,
                UseGravity = body.useGravity,
                DetectCollisions = body.detectCollisions,
                Constraints = body.constraints,
                Drag = body.drag,
                AngularDrag = body.angularDrag
            };

            if (!body.isKinematic)
            {
                snapshot.Velocity = body.velocity;
                snapshot.AngularVelocity = body.angularVelocity;
                snapshot.Sleeping = body.IsSleeping();
            }

            return snapshot;
        }

        /// <summary>
        /// Settings are written first and isKinematic last, because whether velocity and sleep
        /// state are written depends on the kinematic flag now on the body. Exceptions are ignored.
        /// </summary>
        private static void RestoreBody(BodyState snapshot)
        {
            if (snapshot == null || snapshot.Body == null)
            {
                return;
            }

            Rigidbody body = snapshot.Body;
            try
            {
                body.constraints = snapshot.Constraints;
                body.useGravity = snapshot.UseGravity;
                body.detectCollisions = snapshot.DetectCollisions;
                body.drag = snapshot.Drag;
                body.angularDrag = snapshot.AngularDrag;
                body.isKinematic = snapshot.IsKinematic;
                if (!body.isKinematic)
                {
                    body.velocity = snapshot.Velocity;
                    body.angularVelocity = snapshot.AngularVelocity;
                    // A body that was asleep when saved is put back to sleep with its velocities
                    // set; otherwise it is woken so it moves at once.
                    if (snapshot.Sleeping) body.Sleep(); else body.WakeUp();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for a missing, disabled or off-mesh agent, because destination and path
        /// queries need an active agent on the NavMesh.
        /// </summary>
        private static AgentState CaptureAgent(UnityEngine.AI.NavMeshAgent agent)
        {
            if (agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
            {
                return null;
            }

            return new AgentState
            {
                Agent = agent,
                Position = agent.transform.position,
                Destination = agent.destination,
                Velocity = agent.velocity,
                IsStopped = agent.isStopped,
                HasPath = agent.hasPath,
                Speed = agent.speed,
                Acceleration = agent.acceleration,
                AngularSpeed = agent.angularSpeed,
                StoppingDistance = agent.stoppingDistance,
                AutoBraking = agent.autoBraking,
                UpdatePosition = agent.updatePosition,
                UpdateRotation = agent.updateRotation
            };
        }

        /// <summary>
        /// Puts back the agent's settings, position, path, velocity and stopped flag. It stops
        /// early, leaving the rest unchanged, whenever the agent is disabled or cannot be put on
        /// the NavMesh.
        /// </summary>
        private static void RestoreAgent(AgentState snapshot)
        {
            if (snapshot == null || snapshot.Agent == null)
            {
                return;
            }

            UnityEngine.AI.NavMeshAgent agent = snapshot.Agent;
            if (!agent.isActiveAndEnabled)
            {
                return;
            }

            try
            {
                agent.speed = snapshot.Speed;
                agent.acceleration = snapshot.Acceleration;
                agent.angularSpeed = snapshot.AngularSpeed;
                agent.stoppingDistance = snapshot.StoppingDistance;
                agent.autoBraking = snapshot.AutoBraking;
                agent.updatePosition = snapshot.UpdatePosition;
                agent.updateRotation = snapshot.UpdateRotation;

                // An agent that has fallen off the mesh is first warped to the nearest mesh point
                // within 3 units of the saved position. If there is none, the restore stops here.
                if (!agent.isOnNavMesh)
                {
                    UnityEngine.AI.NavMeshHit hit;
                    if (!UnityEngine.AI.NavMesh.SamplePosition(snapshot.Position, out hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                    {
                        return;
                    }

                    agent.Warp(hit.position);
                    if (!agent.isOnNavMesh)
                    {
                        return;
                    }
                }

                // Warps to the exact saved position once the agent is on the mesh; the checks
                // after it stop the restore if that warp left it off.
                agent.Warp(snapshot.Position);
                if (!agent.isActiveAndEnabled || !agent.isOnNavMesh)
                {
                    return;
                }

                // A saved path is recalculated to the saved destination. If that fails, the
                // destination is just set and the agent plans again. An agent with no saved path
                // has its current path cleared.
                if (snapshot.HasPath)
                {
                    UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
                    if (agent.CalculatePath(snapshot.Destination, path))
                    {
                        agent.SetPath(path);
                    }
                    else
                    {
                        agent.destination = snapshot.Destination;
                    }
                }
                else
                {
                    agent.ResetPath();
                }

                // Velocity and the stopped flag are written last, after the warps and path calls.
                agent.velocity = snapshot.Velocity;
                agent.isStopped = snapshot.IsStopped;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshots the state hash and layer weight of each layer, and optionally every parameter.
        /// It returns null when there is no controller or no layers. An inactive animator's
        /// normalized times are stored as 0.
        /// </summary>
        private static AnimatorState CaptureAnimator(Animator animator, bool includeParameters)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return null;
            }

            bool wasActive = animator.isActiveAndEnabled;
            int count = animator.layerCount;
            if (count <= 0)
            {
                return null;
            }

            AnimatorState snapshot = new AnimatorState
            {
                Animator = animator,
                Enabled = animator.enabled,
                Speed = animator.speed,
                LayerCount = count,
                StateHashes = new int[count],
                NormalizedTimes = new float[count],
                LayerWeights = new float[count]
            };

            for (int i = 0; i < count; i++)
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(i);
                snapshot.StateHashes[i] = info.fullPathHash;
                snapshot.NormalizedTimes[i] = wasActive ? info.normalizedTime : 0f;
                snapshot.LayerWeights[i] = animator.GetLayerWeight(i);
            }

            if (includeParameters)
            {
                // Triggers are read with GetBool, which gives whether the trigger is currently
                // set.
                AnimatorControllerParameter[] parameters = animator.parameters;
                snapshot.Parameters = new List<AnimatorParameterState>(parameters.Length);
                for (int i = 0; i < parameters.Length; i++)
                {
                    AnimatorControllerParameter parameter = parameters[i];
                    AnimatorParameterState item = new AnimatorParameterState
                    {
                        NameHash = parameter.nameHash,
                        Type = parameter.type
                    };

                    switch (parameter.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            item.FloatValue = animator.GetFloat(parameter.nameHash);
                            break;
                        case AnimatorControllerParameterType.Int:
                            item.IntValue = animator.GetInteger(parameter.nameHash);
                            break;
                        case AnimatorControllerParameterType.Bool:
                        case AnimatorControllerParameterType.Trigger:
                            item.BoolValue = animator.GetBool(parameter.nameHash);
                            break;
                    }

                    snapshot.Parameters.Add(item);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// The enabled flag and speed are written even when the animator is inactive. States,
        /// weights and parameters are only applied to an active animator.
        /// </summary>
        private static void RestoreAnimator(AnimatorState snapshot)
        {
            if (snapshot == null || snapshot.Animator == null)
            {
                return;
            }

            Animator animator = snapshot.Animator;
            if (animator.runtimeAnimatorController == null)
            {
                return;
            }

            try
            {
                if (animator.enabled != snapshot.Enabled)
                {
                    animator.enabled = snapshot.Enabled;
                }

                animator.speed = snapshot.Speed;
            }
            catch
            {
            }

            if (!animator.isActiveAndEnabled || snapshot.LayerCount <= 0)
            {
                return;
            }

            try
            {
                // Uses the smaller of the saved and live layer counts, so a controller with fewer
                // layers now does not index past its end.
                int count = Mathf.Min(snapshot.LayerCount, animator.layerCount);
                for (int i = 0; i < count; i++)
                {
                    // A zero hash means no state was recorded for that layer, so the animator is
                    // not told to play it.
                    if (snapshot.StateHashes[i] != 0)
                    {
                        animator.Play(snapshot.StateHashes[i], i, snapshot.NormalizedTimes[i]);
                    }

                    animator.SetLayerWeight(i, snapshot.LayerWeights[i]);
                }

                if (snapshot.Parameters != null)
                {
                    for (int i = 0; i < snapshot.Parameters.Count; i++)
                    {
                        AnimatorParameterState item = snapshot.Parameters[i];
                        switch (item.Type)
                        {
                            case AnimatorControllerParameterType.Float:
                                animator.SetFloat(item.NameHash, item.FloatValue);
                                break;
                            case AnimatorControllerParameterType.Int:
                                animator.SetInteger(item.NameHash, item.IntValue);
                                break;
                            case AnimatorControllerParameterType.Bool:
                                animator.SetBool(item.NameHash, item.BoolValue);
                                break;
                            case AnimatorControllerParameterType.Trigger:
                                // A trigger is always cleared, then set again only if it was set
                                // when saved, so a trigger pulled after the save does not stay
                                // armed.
                                animator.ResetTrigger(item.NameHash);
                                if (item.BoolValue)
                                {
                                    animator.SetTrigger(item.NameHash);
                                }

                                break;
                        }
                    }
                }

                // Evaluates the animator at zero delta so the pose matches the restored states now
                // without advancing time.
                animator.Update(0f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Captures at most max animators found anywhere under root, including inactive ones.
        /// Animators with no usable snapshot do not use up the limit.
        /// </summary>
        private static List<AnimatorState> CaptureAnimators(GameObject root, int max, bool includeParameters)
        {
            if (root == null || max <= 0)
            {
                return new List<AnimatorState>(0);
            }

            Animator[] animators = root.GetComponentsInChildren<Animator>(true);
            List<AnimatorState> result = new List<AnimatorState>(Mathf.Min(max, animators.Length));
            for (int i = 0; i < animators.Length && result.Count < max; i++)
            {
                AnimatorState snapshot = CaptureAnimator(animators[i], includeParameters);
                if (snapshot != null)
                {
                    result.Add(snapshot);
                }
            }

            // Warns only when the limit was reached and more animators existed, e.g. max 8 with 12
            // found.
            if (result.Count >= max && animators.Length > max)
            {
                NoteCap("animators per object", max);
            }

            return result;
        }

        private static void RestoreAnimators(List<AnimatorState> snapshots)
        {
            if (snapshots == null)
            {
                return;
            }

            for (int i = 0; i < snapshots.Count; i++)
            {
                RestoreAnimator(snapshots[i]);
            }
        }

        /// <summary>
        /// Same walk as CaptureAnimators; agents that are disabled or off the mesh are left out.
        /// Reaching the limit here gives no warning.
        /// </summary>
        private static List<AgentState> CaptureAgents(GameObject root, int max)
        {
            if (root == null || max <= 0)
            {
                return new List<AgentState>(0);
            }

            UnityEngine.AI.NavMeshAgent[] agents = root.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true);
            List<AgentState> result = new List<AgentState>(Mathf.Min(max, agents.Length));
            for (int i = 0; i < agents.Length && result.Count < max; i++)
            {
                AgentState snapshot = CaptureAgent(agents[i]);
                if (snapshot != null)
                {
                    result.Add(snapshot);
                }
            }

            return result;
        }

        private static void RestoreAgents(List<AgentState> snapshots)
        {
            if (snapshots == null)
            {
                return;
            }

            for (int i = 0; i < snapshots.Count; i++)
            {
                RestoreAgent(snapshots[i]);
            }
        }

        /// <summary>
        /// Warns at most once per limit name, because CapNotices only accepts a name the first time
        /// it is added. Nothing is printed while _staticWarn is unset, and the name still counts as
        /// noted.
        /// </summary>
        private static void NoteCap(string what, int cap)
        {
            if (!CapNotices.Add(what))
            {
                return;
            }

            Action<string> warn = _staticWarn;
            if (warn != null)
            {
                warn("Savestate safety limit reached: " + what + " (" + cap + "). " +
                     "Anything beyond it was not saved.");
            }
        }

        /// <summary>
        /// Finds the Assembly-CSharp assembly and caches it. While it cannot be found, the property
        /// returns null and searches again on the next call.
        /// </summary>
        private static Assembly GameAssembly
        {
            get
            {
                if (_gameAssemblyStatic != null)
                {
                    return _gameAssemblyStatic;
                }

                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i].GetName().Name == "Assembly-CSharp")
                    {
                        _gameAssemblyStatic = loaded[i];
                        break;
                    }
                }

                return _gameAssemblyStatic;
            }
        }

        /// <summary>
        /// A type belongs to the game only when the game assembly was found and declared that type.
        /// </summary>
        private static bool IsGameType(Type type)
        {
            Assembly game = GameAssembly;
            return game != null && type.Assembly == game;
        }

        /// <summary>
        /// Looks up an instance field called "time" of type float on a stamp type. The result is
        /// cached per type, including a null for types without such a field, so reflection runs
        /// once per type.
        /// </summary>
        private static FieldInfo StampTimeField(Type stampType)
        {
            FieldInfo cached;
            if (StampFields.TryGetValue(stampType, out cached))
            {
                return cached;
            }

            FieldInfo field = stampType.GetField("time",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType != typeof(float))
            {
                field = null;
            }

            StampFields[stampType] = field;
            return field;
        }

        /// <summary>
        /// Matched by name only, in any namespace, as long as the type is a value type.
        /// </summary>
        private static bool IsTimeSince(Type type)
        {
            return type.IsValueType && type.Name == "TimeSince";
        }

        private static bool IsUnscaledTimeSince(Type type)
        {
            return type.IsValueType && type.Name == "UnscaledTimeSince";
        }

        /// <summary>
        /// Pointers, handles, job and collection types, and GPU or render buffers count as native;
        /// they point at memory outside the managed object and are not copied.
        /// </summary>
        private static bool IsNativeType(Type type)
        {
            if (type.IsPointer || type == typeof(IntPtr) || type == typeof(UIntPtr)
                || type == typeof(System.Runtime.InteropServices.GCHandle))
            {
                return true;
            }

            string ns = type.Namespace;
            if (ns != null && (ns.StartsWith("Unity.Collections", StringComparison.Ordinal)
                               || ns.StartsWith("Unity.Jobs", StringComparison.Ordinal)
                               || ns == "UnityEngine.Jobs"))
            {
                return true;
            }

            string name = type.Name;
            return name == "ComputeBuffer" || name == "GraphicsBuffer"
                || name == "CommandBuffer" || name == "MaterialPropertyBlock";
        }

        // Value types whose fields are all plain data, strings, arrays, engine
        // object references, or further such structs.  They copy by assignment.
        private static bool IsShallowStruct(Type type)
        {
            bool cached;
            if (ShallowStructs.TryGetValue(type, out cached))
            {
                return cached;
            }

            // Written before the fields are examined, so a recursive struct
            // cannot recurse forever; the cache then holds the final value.
            ShallowStructs[type] = false;
            bool shallow = ComputeShallowStruct(type);
            ShallowStructs[type] = shallow;
            return shallow;
        }

        /// <summary>
        /// Vector3 qualifies because all its fields are floats. A struct holding a List does not,
        /// because the list is a reference that assignment would share. Nullables, enums,
        /// primitives, time stamps and native types are excluded at the top.
        /// </summary>
        private static bool ComputeShallowStruct(Type type)
        {
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum
                || IsTimeSince(type) || IsUnscaledTimeSince(type) || IsNativeType(type))
            {
                return false;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return false;
            }

            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                Type fieldType = fields[i].FieldType;

                if (fieldType.IsPointer)
                {
                    return false;
                }

                if (fieldType.IsPrimitive)
                {
                    // IntPtr and friends are runtime handles, not plain data.
                    if (fieldType == typeof(IntPtr) || fieldType == typeof(UIntPtr))
                    {
                        return false;
                    }

                    continue;
                }

                // Arrays and engine objects are accepted because the struct copy keeps the same
                // reference to them.
                if (fieldType.IsEnum || fieldType == typeof(string) || fieldType.IsArray
                    || typeof(UnityEngine.Object).IsAssignableFrom(fieldType))
                {
                    continue;
                }

                // Nested structs are checked through the cache, so one struct used in many places
                // is examined once.
                if (!fieldType.IsValueType || !IsShallowStruct(fieldType))
                {
                    return false;
                }
            }

            return true;
        }

        // Whether a managed type is worth saving at all: no delegates, coroutine
        // or yield objects, compiler artifacts, or plumbing.
        private static bool IsDeepCandidate(Type type)
        {
            if (type.IsInterface || type == typeof(object) || type == typeof(ValueType)
                || type.IsPointer || type.IsByRef)
            {
                return false;
            }

            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }

            // Compiler-generated and closure classes have no fields that mean
            // anything across a restore, and dragging them in bloats the graph.
            if (type.Name.IndexOf('<') >= 0 || type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
            {
                return false;
            }

            // Coroutine and yield holders: restoring one replays a stale IEnumerator
            // or UnityEvent allocated against the old object.
            if (typeof(IEnumerator).IsAssignableFrom(type)
                || typeof(YieldInstruction).IsAssignableFrom(type)
                || typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(type))
            {
                return false;
            }

            if (type.Name == "UltrakillEvent")
            {
                return false;
            }

            // Game-assembly structs and System.ValueTuple types are candidates; any other struct
            // is not.
            if (type.IsValueType)
            {
                return IsGameType(type) || (type.Namespace == "System" && type.Name.StartsWith("ValueTuple", StringComparison.Ordinal));
            }

            if (!IsGameType(type))
            {
                return false;
            }

            // Game types in logging, console, settings-menu and platform-integration namespaces
            // are left out.
            string ns = type.Namespace;
            if (ns != null && (ns.StartsWith("plog", StringComparison.Ordinal)
                               || ns.StartsWith("GameConsole", StringComparison.Ordinal)
                               || ns.StartsWith("SettingsMenu", StringComparison.Ordinal)
                               || ns.StartsWith("Steamworks", StringComparison.Ordinal)
                               || ns.StartsWith("Discord", StringComparison.Ordinal)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the cached copy plan for a type, building it on first use. A type whose plan
        /// throws while building is marked Unsupported and stays cached that way.
        /// </summary>
        private static TypePlan PlanFor(Type type)
        {
            TypePlan plan;
            if (TypePlans.TryGetValue(type, out plan))
            {
                return plan;
            }

            plan = new TypePlan { Type = type };
            TypePlans[type] = plan; // before members, so cyclic types terminate

            try
            {
                BuildPlan(plan);
            }
            catch
            {
                plan.Kind = PlanKind.Unsupported;
            }

            return plan;
        }
    }
}
