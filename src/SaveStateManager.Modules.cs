using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    public sealed partial class SaveStateManager
    {
        // ============================================================
        // Weapons: gun and fist control fields.
        private void CaptureWeapons(Savestate state)
        {
            WeaponModuleState module = new WeaponModuleState();
            AddWeaponComponent(module, _bridge.GunControl as Component);
            AddWeaponComponent(module, _bridge.FistControl as Component);
            SetExt(state, "Weapons", module);
        }

        private void RestoreWeapons(Savestate state, ref int restored, ref int missing)
        {
            WeaponModuleState module = GetExt<WeaponModuleState>(state, "Weapons");
            if (module == null)
            {
                return;
            }
            for (int i = 0; i < module.Parts.Count; i++)
            {
                WeaponPartState part = module.Parts[i];
                if (part == null)
                {
                    continue;
                }
                // A saved reference that no longer resolves falls back to a live component found
                // by the saved type name.
                Component c = Resolve(part.Component);
                if (c == null)
                {
                    c = FindWeaponComponent(part.TypeName);
                }
                if (c == null)
                {
                    missing++;
                    continue;
                }
                try
                {
                    ApplyFields(c, part.Named);
                    restored++;
                }
                catch (Exception ex)
                {
                    // A part whose fields fail to apply counts as neither restored nor missing.
                    _plugin.LogWarning("Weapon inventory restore skipped: " + ex.Message);
                }
            }
        }

        // ============================================================
        // Style: components of the tracked style types.
        private void CaptureStyle(Savestate state)
        {
            StyleModuleState module = new StyleModuleState();
            for (int t = 0; t < StyleTypeNames.Length; t++)
            {
                Type type = _bridge.FindType(StyleTypeNames[t]);
                if (type == null)
                {
                    continue;
                }
                UnityEngine.Object[] found;
                // Inactive objects are included in the search; a type whose search throws is
                // skipped.
                try { found = UnityEngine.Object.FindObjectsOfType(type, true); }
                catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || IsTemplateClone(c.gameObject))
                    { continue; }
                    try
                    {
                        ComponentSnapshot snap = CaptureComponent(c, FieldCap);
                        if (snap != null)
                        { module.Parts.Add(snap); }
                    }
                    catch (Exception ex) { state.Warnings.Add(c.GetType().Name + ": " + ex.Message); }
                }
            }
            SetExt(state, "Style", module);
        }

        private void RestoreStyle(Savestate state, ref int restored, ref int missing)
        {
            StyleModuleState module = GetExt<StyleModuleState>(state, "Style");
            if (module == null)
            { return; }
            for (int i = 0; i < module.Parts.Count; i++)
            {
                ComponentSnapshot snap = module.Parts[i];
                if (snap == null)
                { continue; }
                Component c = Resolve(snap.Component);
                // Style components have no fallback search, so one that no longer resolves counts
                // as missing.
                if (c == null)
                { missing++; continue; }
                try
                {
                    RestoreComponent(snap);
                    // UpdateHud is called by name and only on StyleHUD; other style types get no
                    // follow-up call.
                    if (c.GetType().Name == "StyleHUD")
                    { TryInvoke(c, "UpdateHud"); }
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Style restore skipped: " + ex.Message); }
            }
        }

        // ============================================================
        // World (extra): physics joints, moving props and playing particle
        // systems.
        private void CaptureWorld2(Savestate state)
        {
            World2ModuleState module = new World2ModuleState();
            UnityEngine.Object[] found;
            try { found = UnityEngine.Object.FindObjectsOfType(typeof(Joint), true); }
            catch { found = new UnityEngine.Object[0]; }
            // The search includes inactive joints; capture stops at 4096 joints.
            for (int i = 0; i < found.Length && module.Joints.Count < MaxJoints; i++)
            {
                Joint joint = found[i] as Joint;
                // Objects outside a valid scene are left out.
                if (joint == null || !joint.gameObject.scene.IsValid() || IsTemplateClone(joint.gameObject))
                { continue; }
                try
                {
                    JointModuleState js = new JointModuleState();
                    js.Joint = joint;
                    js.TypeName = joint.GetType().Name;
                    js.HasConnectedBody = joint.connectedBody != null;
                    js.ConnectedBody = joint.connectedBody;
                    js.Fields = CaptureFields(joint, 64);
                    module.Joints.Add(js);
                }
                catch (Exception ex) { state.Warnings.Add("joint " + joint.GetType().Name + ": " + ex.Message); }
            }

            UnityEngine.Object[] bodies;
            // Unlike the joint search, this one omits inactive objects, so only bodies on active
            // objects are considered.
            try { bodies = UnityEngine.Object.FindObjectsOfType(typeof(Rigidbody)); }
            catch { bodies = new UnityEngine.Object[0]; }
            Rigidbody playerBody = _bridge.PlayerRigidbody;
            Transform playerTransform = _bridge.PlayerTransform;
            for (int i = 0; i < bodies.Length && module.Props.Count < MaxProps; i++)
            {
                Rigidbody body = bodies[i] as Rigidbody;
                if (body == null || body.isKinematic)
                { continue; }
                Transform t = body.transform;
                if (!body.gameObject.scene.IsValid() || object.ReferenceEquals(body, playerBody)
                    || (playerTransform != null && t.IsChildOf(playerTransform))
                    || IsTemplateClone(body.gameObject) || IsUnderEnemy(t))
                { continue; }
                // Only bodies that are moving or awake.
                if (body.velocity.sqrMagnitude < PropMotionEpsilon && body.angularVelocity.sqrMagnitude < PropMotionEpsilon && body.IsSleeping())
                { continue; }
                try
                {
                    PropBodyState ps = new PropBodyState();
                    ps.Body = body;
                    ps.Position = t.position;
                    ps.Rotation = t.rotation;
                    ps.State = CaptureBody(body);
                    module.Props.Add(ps);
                }
                catch (Exception ex) { state.Warnings.Add("physics prop " + body.name + ": " + ex.Message); }
            }
            // Reaching exactly 1024 also reports the cap, even if no body was left out.
            if (module.Props.Count >= MaxProps)
            { NoteCap("dynamic physics props", MaxProps); }

            // Particle seeds: a playing effect keeps rolling its RNG between
            // saves; re-seeding on load plays the identical effect path.
            if (!_lightCapture)
            {
                // Light capture skips particle seeds altogether.
                UnityEngine.Object[] ps;
                try { ps = UnityEngine.Object.FindObjectsOfType(typeof(ParticleSystem)); }
                catch { ps = new UnityEngine.Object[0]; }
                for (int i = 0; i < ps.Length && module.Particles.Count < MaxParticleSeeds; i++)
                {
                    ParticleSystem system = ps[i] as ParticleSystem;
                    if (system == null || !system.isPlaying || IsTemplateClone(system.gameObject))
                    { continue; }
                    try
                    {
                        ParticleSeedState pss = new ParticleSeedState();
                        pss.System = system;
                        // Playing is always true, because only playing systems reach this point.
                        pss.RandomSeed = system.randomSeed;
                        pss.Playing = true;
                        pss.Paused = system.isPaused;
                        pss.Time = system.time;
                        module.Particles.Add(pss);
                    }
                    catch { }
                }
                if (module.Particles.Count >= MaxParticleSeeds)
                { NoteCap("playing particle systems", MaxParticleSeeds); }
            }
            // Gasoline stains.
            try { CaptureGasolineStains(state, module); }
            catch (Exception ex) { state.Warnings.Add("gasoline: " + ex.Message); }

            SetExt(state, "World2", module);
        }

        private void RestoreWorld2(Savestate state, ref int restored, ref int missing)
        {
            World2ModuleState module = GetExt<World2ModuleState>(state, "World2");
            if (module == null)
            { return; }
            for (int i = 0; i < module.Joints.Count; i++)
            {
                JointModuleState js = module.Joints[i];
                if (js == null)
                { continue; }
                Joint joint = js.Joint;
                if (joint == null || !GameBridge.IsAlive(joint))
                { missing++; continue; }
                try
                {
                    // Only a saved body that still exists replaces the connection. Otherwise the
                    // joint keeps its current connected body, while its other fields are still
                    // applied.
                    if (js.HasConnectedBody && js.ConnectedBody != null && GameBridge.IsAlive(js.ConnectedBody))
                    { joint.connectedBody = js.ConnectedBody; }
                    ApplyFields(joint, js.Fields);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Joint restore skipped: " + ex.Message); }
            }
            for (int i = 0; i < module.Props.Count; i++)
            {
                PropBodyState ps = module.Props[i];
                if (ps == null)
                { continue; }
                Rigidbody body = ps.Body;
                // A prop that no longer exists is skipped and, unlike a joint, is not counted as
                // missing.
                if (body == null || !GameBridge.IsAlive(body))
                { continue; }
                try
                {
                    // The transform is written before the body state is restored.
                    body.transform.position = ps.Position;
                    body.transform.rotation = ps.Rotation;
                    RestoreBody(ps.State);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Physics prop restore skipped: " + ex.Message); }
            }
            for (int i = 0; i < module.Particles.Count; i++)
            {
                ParticleSeedState pss = module.Particles[i];
                if (pss == null)
                { continue; }
                ParticleSystem system = pss.System;
                // Systems that are gone or inactive are skipped without being counted as missing.
                if (system == null || !GameBridge.IsAlive(system) || !system.gameObject.activeInHierarchy)
                { continue; }
                try
                {
                    // With auto seeding on, Unity picks a fresh seed each time the system plays,
                    // which would replace the seed set on the next line.
                    system.useAutoRandomSeed = false;
                    system.randomSeed = pss.RandomSeed;
                    // When the saved time is 6 seconds or less, only the seed is applied and the
                    // current play state stays as it is.
                    if (pss.Time > 6.0f)
                    {
                        if (pss.Playing)
                        {
                            // Passing false acts on this system only; child systems have their own
                            // entries when they were captured playing.
                            if (!system.isPlaying) { system.Play(false); }
                            if (pss.Paused && !system.isPaused) { system.Pause(false); }
                            else if (!pss.Paused && system.isPaused) { system.Play(false); }
                        }
                        else if (system.isPlaying)
                        {
                            // StopEmitting ends new emission but lets particles already alive
                            // finish.
                            system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                        }
                    }
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Particle seed restore skipped: " + ex.Message); }
            }
            try { RestoreGasolineStains(module, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Gasoline stain restore skipped: " + ex.Message); }
        }

        // ============================================================
        // Physics: player hazard cooldown fields.
        private void CapturePhysics(Savestate state)
        {
            PhysicsModuleState module = new PhysicsModuleState();
            Component pc = _bridge.PlayerComponent;
            if (pc != null)
            {
                FieldPlan[] plans = GetCaptureFields(pc.GetType());
                // The deep-capture context starts null and is passed by ref, so one context is
                // shared across all cooldown fields.
                DeepContext ctx = null;
                for (int i = 0; i < plans.Length; i++)
                {
                    FieldPlan plan = plans[i];
                    if (plan == null || plan.Field == null)
                    { continue; }
                    // Only fields recognised by IsHazardCooldownField are kept from the player's
                    // capture plan.
                    if (!IsHazardCooldownField(plan.Field))
                    { continue; }
                    try
                    {
                        FieldState fs = CaptureField(plan, pc, plan.Field.GetValue(pc), ref ctx);
                        if (fs != null)
                        {
                            module.Cooldowns.Add(new HazardCooldownState { Owner = pc, Field = plan.Field, Value = fs });
                        }
                    }
                    catch (Exception ex) { state.Warnings.Add("hazard cooldown " + plan.Field.Name + ": " + ex.Message); }
                }
            }
            SetExt(state, "Physics", module);
        }

        private void RestorePhysics(Savestate state, ref int restored, ref int missing)
        {
            PhysicsModuleState module = GetExt<PhysicsModuleState>(state, "Physics");
            if (module == null)
            { return; }
            Component pc = Resolve(_bridge.PlayerComponent);
            for (int i = 0; i < module.Cooldowns.Count; i++)
            {
                HazardCooldownState hc = module.Cooldowns[i];
                if (hc == null || hc.Value == null)
                { continue; }
                // When the saved owner no longer resolves, the current player component takes the
                // value instead.
                Component owner = Resolve(hc.Owner) ?? pc;
                if (owner == null)
                { missing++; continue; }
                try
                {
                    ApplyField(owner, hc.Value);
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Hazard cooldown restore skipped: " + ex.Message); }
            }
        }

        // ============================================================
        // Audio: music state and playing world sources.
        private void CaptureAudio(Savestate state)
        {
            AudioModuleState module = new AudioModuleState();
            for (int t = 0; t < MusicTypeNames.Length; t++)
            {
                // The first music type that resolves to a live instance wins; later names are not
                // searched.
                if (module.Music != null)
                { break; }
                Type musicType = _bridge.FindType(MusicTypeNames[t]);
                if (musicType == null)
                { continue; }
                try
                {
                    Component mc = UnityEngine.Object.FindObjectOfType(musicType) as Component;
                    if (mc == null)
                    { continue; }
                    module.Music = CaptureComponent(mc, FieldCap);
                    module.MusicType = mc.GetType().Name;
                }
                catch { }
            }
            UnityEngine.Object[] found;
            // Light capture still records music but no world sources.
            if (_lightCapture)
            { found = new UnityEngine.Object[0]; }
            else
            {
                try { found = UnityEngine.Object.FindObjectsOfType(typeof(AudioSource)); }
                catch { found = new UnityEngine.Object[0]; }
            }
            for (int i = 0; i < found.Length && module.Sources.Count < MaxWorldAudio; i++)
            {
                AudioSource src = found[i] as AudioSource;
                // Only sources that are playing a clip are recorded.
                if (src == null || src.clip == null || !src.isPlaying || IsTemplateClone(src.gameObject))
                { continue; }
                module.Sources.Add(new AudioSnapshot { Source = src, Playing = true, Time = src.time, Pitch = src.pitch, Volume = src.volume });
            }
            if (module.Sources.Count >= MaxWorldAudio)
            { NoteCap("playing world audio sources", MaxWorldAudio); }
            SetExt(state, "Audio", module);
        }

        private void RestoreAudio(Savestate state, ref int restored, ref int missing)
        {
            AudioModuleState module = GetExt<AudioModuleState>(state, "Audio");
            if (module == null)
            { return; }
            if (module.Music != null)
            {
                Component mc = Resolve(module.Music.Component);
                // When the saved reference does not resolve, a live music component of the saved
                // type is looked up; the snapshot is applied only if one is found.
                if (mc == null && !string.IsNullOrEmpty(module.MusicType))
                { mc = FindMusicComponent(module.MusicType); }
                if (mc != null)
                {
                    // The snapshot is pointed at the live component, so it is applied there.
                    module.Music.Component = mc;
                    try { RestoreComponent(module.Music); restored++; }
                    catch (Exception ex) { _plugin.LogWarning("Music restore skipped: " + ex.Message); }
                }
            }
            // Counted before the list overload runs. Every saved source whose object is still
            // alive counts as restored and the rest as missing, so the two always add up to
            // Sources.Count.
            int playingFound = 0;
            for (int i = 0; i < module.Sources.Count; i++)
            {
                AudioSource src = module.Sources[i].Source;
                if (src != null && GameBridge.IsAlive(src))
                { playingFound++; }
            }
            RestoreAudio(module.Sources);
            restored += playingFound;
            missing += module.Sources.Count - playingFound;
        }

        // ============================================================
        // Misc: random state fields of SeaBodies components.
        private void CaptureMisc(Savestate state)
        {
            MiscModuleState module = new MiscModuleState();
            Type mu = FindMathRandomType();
            // SeaBodies is looked up only when a random type is found, since CaptureRandomFields
            // takes that type as an argument.
            Type seaBodies = mu != null ? _bridge.FindType("SeaBodies") : null;
            if (seaBodies != null)
            {
                UnityEngine.Object[] found;
                try { found = UnityEngine.Object.FindObjectsOfType(seaBodies, true); }
                catch { found = new UnityEngine.Object[0]; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || IsTemplateClone(c.gameObject))
                    { continue; }
                    try { CaptureRandomFields(c, mu, module); }
                    catch (Exception ex) { state.Warnings.Add("SeaBodies random: " + ex.Message); }
                }
            }
            SetExt(state, "Misc", module);
        }

        private void RestoreMisc(Savestate state, ref int restored, ref int missing)
        {
            MiscModuleState module = GetExt<MiscModuleState>(state, "Misc");
            if (module == null)
            { return; }
            for (int i = 0; i < module.Randoms.Count; i++)
            {
                RandomFieldState rs = module.Randoms[i];
                if (rs == null || rs.Field == null)
                { continue; }
                Component owner = Resolve(rs.Owner);
                if (owner == null)
                { missing++; continue; }
                try
                {
                    if (rs.IsArray)
                    { rs.Field.SetValue(owner, rs.Values != null ? rs.Values.Clone() : null); }
                    else
                    { rs.Field.SetValue(owner, rs.Value); }
                    restored++;
                }
                catch (Exception ex) { _plugin.LogWarning("Random state restore skipped: " + ex.Message); }
            }
        }

        // Stops coroutines held in tracked fields before the restore and
        // clears those fields.
        private void PreRestore(Savestate state)
        {
            List<CoroutineFieldState> all = GetExt<List<CoroutineFieldState>>(state, "Coroutines");
            if (all == null)
            { return; }
            int stopped = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CoroutineFieldState cs = all[i];
                if (cs == null)
                { continue; }
                // Entries whose owner no longer resolves are left untouched.
                Component owner = Resolve(cs.Owner);
                if (owner == null || cs.Field == null)
                { continue; }
                try
                {
                    object existing = cs.Field.GetValue(owner);
                    Coroutine running = existing as Coroutine;
                    if (running == null)
                    { continue; }
                    MonoBehaviour mb = owner as MonoBehaviour;
                    // An owner that is not a MonoBehaviour cannot have its coroutine stopped, but
                    // its field is still cleared.
                    if (mb != null)
                    { mb.StopCoroutine(running); }
                    // Clearing the field matters for PostRestore, which leaves alone any field
                    // that already holds a Coroutine. A field still pointing at the stopped
                    // coroutine would keep the saved one from being re-armed.
                    cs.Field.SetValue(owner, null);
                    stopped++;
                }
                catch { }
            }
            if (stopped > 0)
            { _plugin.LogInfo("Savestate stopped " + stopped + " coroutine(s) from the discarded timeline."); }
        }

        // Runs after scene load + module restore: re-arm saved coroutines and
        // put the save's physics phase back.
        private void PostRestore(Savestate state)
        {
            // The physics phase is applied before coroutines restart, and even when the state
            // holds no coroutine list.
            ApplySavedPhysicsPhase(state);
            List<CoroutineFieldState> all = GetExt<List<CoroutineFieldState>>(state, "Coroutines");
            if (all == null)
            { return; }
            int started = 0;
            int missing = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CoroutineFieldState cs = all[i];
                if (cs == null || !cs.Running)
                { continue; }
                Component owner = Resolve(cs.Owner);
                // Unity does not start coroutines on an inactive GameObject. Inactive owners and
                // disabled behaviours are counted as missing rather than started.
                if (owner == null || !owner.gameObject.activeInHierarchy)
                { missing++; continue; }
                MonoBehaviour mb = owner as MonoBehaviour;
                if (mb == null || !mb.enabled)
                { missing++; continue; }
                // Any exception here, including one from an entry with no Field, counts as
                // missing.
                try
                {
                    // Skip if the field already holds a running coroutine.
                    object existing = cs.Field.GetValue(owner);
                    if (existing is Coroutine)
                    { continue; }
                    Coroutine coroutine = StartCoroutineByName(mb, cs.Method);
                    // A null result leaves the field empty and counts as neither started nor
                    // missing.
                    if (coroutine != null)
                    {
                        cs.Field.SetValue(owner, coroutine);
                        started++;
                    }
                }
                catch { missing++; }
            }
            if (started > 0)
            { _plugin.LogInfo("Savestate re-armed " + started + " coroutine(s)" + (missing > 0 ? ", " + missing + " could not be restarted." : ".")); }
        }

        // ============================================================
        // Helpers shared by the modules above.
        private static T GetExt<T>(Savestate state, string area) where T : class
        {
            object o;
            if (state == null || state.Ext == null || !state.Ext.TryGetValue(area, out o))
            { return null; }
            // Returns null both when the area was never saved and when it holds another type.
            // Every Restore method treats null as nothing to do and counts nothing missing.
            return o as T;
        }

        private static void SetExt(Savestate state, string area, object value)
        {
            if (state == null)
            { return; }
            if (state.Ext == null)
            { state.Ext = new Dictionary<string, object>(); }
            // A second capture of the same area replaces the first.
            state.Ext[area] = value;
        }

        /// <summary>
        /// Each module runs in its own try, so one that throws adds a warning and the rest still
        /// capture. RestoreModules calls the matching restores in the same order.
        /// </summary>
        private void CaptureModules(Savestate state)
        {
            try { CaptureTiming(state); }
            catch (Exception ex) { AddWarning(state, "timing", ex); }
            try { CaptureInvokes(state); }
            catch (Exception ex) { AddWarning(state, "invokes", ex); }
            try { CaptureCoroutines(state); }
            catch (Exception ex) { AddWarning(state, "coroutines", ex); }
            try { CaptureEnemies2(state); }
            catch (Exception ex) { AddWarning(state, "enemies (extra)", ex); }
            try { CaptureBosses(state); }
            catch (Exception ex) { AddWarning(state, "bosses", ex); }
            try { CapturePlayerExtra(state); }
            catch (Exception ex) { AddWarning(state, "player (extra)", ex); }
            try { CaptureWeapons(state); }
            catch (Exception ex) { AddWarning(state, "weapons", ex); }
            try { CaptureStyle(state); }
            catch (Exception ex) { AddWarning(state, "style", ex); }
            try { CaptureWorld2(state); }
            catch (Exception ex) { AddWarning(state, "world (extra)", ex); }
            try { CapturePhysics(state); }
            catch (Exception ex) { AddWarning(state, "physics", ex); }
            try { CaptureAudio(state); }
            catch (Exception ex) { AddWarning(state, "audio", ex); }
            try { CaptureMisc(state); }
            catch (Exception ex) { AddWarning(state, "misc", ex); }
        }

        /// <summary>
        /// The same counters run through every module, so the totals cover the whole load; a module
        /// that throws partway keeps what it had already counted.
        /// </summary>
        private void RestoreModules(Savestate state, ref int restored, ref int missing)
        {
            try { RestoreTiming(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate timing restore skipped: " + ex.Message); }
            try { RestoreInvokes(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate invoke restore skipped: " + ex.Message); }
            try { RestoreCoroutines(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate coroutine restore skipped: " + ex.Message); }
            try { RestoreEnemies2(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate enemy (extra) restore skipped: " + ex.Message); }
            try { RestoreBosses(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate boss restore skipped: " + ex.Message); }
            try { RestorePlayerExtra(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate player (extra) restore skipped: " + ex.Message); }
            try { RestoreWeapons(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate weapon restore skipped: " + ex.Message); }
            try { RestoreStyle(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate style restore skipped: " + ex.Message); }
            try { RestoreWorld2(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate world (extra) restore skipped: " + ex.Message); }
            try { RestorePhysics(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate physics restore skipped: " + ex.Message); }
            try { RestoreAudio(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate audio restore skipped: " + ex.Message); }
            try { RestoreMisc(state, ref restored, ref missing); }
            catch (Exception ex) { _plugin.LogWarning("Savestate misc restore skipped: " + ex.Message); }
        }

        private void RunPreRestore(Savestate state)
        {
            // A failure here is logged and not rethrown.
            try { PreRestore(state); }
            catch (Exception ex) { _plugin.LogWarning("Savestate pre-restore step skipped: " + ex.Message); }
        }

        private void RunPostRestore(Savestate state)
        {
            try { PostRestore(state); }
            catch (Exception ex) { _plugin.LogWarning("Savestate post-restore step skipped: " + ex.Message); }
        }

        // A hazard cooldown field is recognised by its type name or its
        // field name.
        private static bool IsHazardCooldownField(FieldInfo field)
        {
            // The type-name test is case-sensitive and the field-name tests are not; a field named
            // "lastHazardCooldownTime" matches by name alone.
            if (field.FieldType.Name.IndexOf("HurtCooldown", StringComparison.Ordinal) >= 0)
            { return true; }
            string n = field.Name;
            return n.IndexOf("hurtCooldown", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("hazardCooldown", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Finds a transform with the saved parent's name in the active scene,
        // other than the saved parent itself.
        private static Transform FindSurvivingParent(PlayerExtraState extra)
        {
            // Unity's null check also treats a destroyed parent object as null.
            if (extra == null || extra.ParentObject == null)
            { return null; }
            try
            {
                Scene s = extra.ParentObject.scene;
                // A parent outside a valid scene yields null before any search.
                if (!s.IsValid())
                { return null; }
                string wanted = CleanObjectName(extra.ParentObject.name);
                // The search runs over the active scene only, including inactive children. The
                // first name match in root order is returned, and the saved Parent reference
                // itself is excluded.
                s = SceneManager.GetActiveScene();
                GameObject[] roots = s.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++)
                {
                    if (roots[r] == null)
                    { continue; }
                    Transform[] all = roots[r].GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        Transform t = all[i];
                        if (t != null && !object.ReferenceEquals(t, extra.Parent) && t.name == wanted)
                        { return t; }
                    }
                }
            }
            catch { }
            return null;
        }

        // Reads a named field as a Transform, or as the transform of the
        // Component it holds.
        private static Transform ReadTransform(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name))
            { return null; }
            try
            {
                FieldInfo f = NamedField(target.GetType(), name);
                if (f == null)
                { return null; }
                object value = f.GetValue(target);
                Transform tr = value as Transform;
                if (tr != null)
                { return tr; }
                Component c = value as Component;
                return c != null ? c.transform : null;
            }
            catch { return null; }
        }

        // ============================================================
        // Sequence capture/rewind.
        // Objects carrying a tracked sequence component are recorded at save
        // time; on load, sequence objects that were not recorded are
        // destroyed and recorded ones that were not running are stopped.
        private void ResolveSequenceTypes()
        {
            _sequenceTypes.Clear();
            for (int i = 0; i < SequenceTypeNames.Length; i++)
            {
                Type t = _bridge.FindType(SequenceTypeNames[i]);
                if (t != null && !_sequenceTypes.Contains(t))
                { _sequenceTypes.Add(t); }
            }
            // Level types named like a sequence, up to 16 types in total.
            for (int i = 0; i < _levelTypes.Count && _sequenceTypes.Count < 16; i++)
            {
                // The cap of 16 only limits these additions; types from the named list already
                // added can exceed it.
                Type t = _levelTypes[i];
                if (t == null)
                { continue; }
                string n = t.Name;
                // This is a case-insensitive substring test, so any level type with "sequence"
                // anywhere in its name qualifies.
                if (n.IndexOf("Sequence", StringComparison.OrdinalIgnoreCase) < 0)
                { continue; }
                if (!_sequenceTypes.Contains(t))
                { _sequenceTypes.Add(t); }
            }
        }

        private void CaptureSequenceObjects(Savestate state)
        {
            if (_sequenceTypes.Count == 0)
            { return; }
            // The flag is set even when no sequence object is found, so a later load still runs
            // ResetSequences and destroys every sequence object that exists by then.
            state.CapturedSequences = true;
            for (int t = 0; t < _sequenceTypes.Count; t++)
            {
                UnityEngine.Object[] found;
                try { found = UnityEngine.Object.FindObjectsOfType(_sequenceTypes[t], true); }
                catch { continue; }
                // An object carrying two tracked sequence components is added once per component;
                // the list is capped at 100000 entries.
                for (int i = 0; i < found.Length && state.SequenceObjects.Count < 100000; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null)
                    { continue; }
                    GameObject go = c.gameObject;
                    // Tool and player objects are never recorded, and ResetSequences skips them
                    // too, so they are neither destroyed nor stopped.
                    if (!go.scene.IsValid() || IsToolOrPlayerObject(go))
                    { continue; }
                    state.SequenceObjects.Add(go);
                }
            }
        }

        // Destroys sequence objects that did not exist at save time and stops
        // saved ones whose saved sample shows they were not running.
        private void ResetSequences(Savestate state)
        {
            if (_sequenceTypes.Count == 0 || !state.CapturedSequences)
            { return; }
            Dictionary<int, LevelElementState> sampleByComponent =
                new Dictionary<int, LevelElementState>(state.LevelElements.Count);
            for (int i = 0; i < state.LevelElements.Count; i++)
            {
                ComponentSnapshot sc = state.LevelElements[i].Component;
                // Keyed by instance ID, so a saved sample only matches the very component object
                // that is live now. A component recreated since the save has no sample and is
                // never stopped here.
                if (sc != null && sc.Component != null)
                { sampleByComponent[sc.Component.GetInstanceID()] = state.LevelElements[i]; }
            }
            int removed = 0;
            int stopped = 0;
            var seenRoots = new HashSet<int>();
            for (int t = 0; t < _sequenceTypes.Count; t++)
            {
                UnityEngine.Object[] found;
                try { found = UnityEngine.Object.FindObjectsOfType(_sequenceTypes[t], true); }
                catch { continue; }
                for (int i = 0; i < found.Length; i++)
                {
                    Component c = found[i] as Component;
                    if (c == null || !c.gameObject.scene.IsValid() || IsToolOrPlayerObject(c.gameObject))
                    { continue; }
                    GameObject go = c.gameObject;
                    if (state.SequenceObjects.Contains(go))
                    {
                        LevelElementState saved;
                        // A recorded object with no saved sample is left running; only a sample
                        // showing it idle leads to StopSequence.
                        if (sampleByComponent.TryGetValue(c.GetInstanceID(), out saved)
                            && !SequenceWasRunning(saved) && StopSequence(c))
                        { stopped++; }
                        continue;
                    }
                    // Destroy is deferred to the end of the frame, so the same GameObject comes
                    // back from the next type's search while still alive. This set keeps an object
                    // with several sequence components from being destroyed and counted twice.
                    if (!seenRoots.Add(go.GetInstanceID()))
                    { continue; }
                    UnityEngine.Object.Destroy(go);
                    removed++;
                }
            }
            if (removed > 0 || stopped > 0)
            { _plugin.LogInfo("Savestate load removed " + removed
                + " cutscene object(s) spawned after the save and rewound "
                + stopped + " sequence(s)."); }
        }

        private static bool SequenceWasRunning(LevelElementState element)
        {
            ComponentSnapshot snap = element != null ? element.Component : null;
            // A missing sample, or one without fields, reads as not running.
            if (snap == null || snap.Fields == null)
            { return false; }
            for (int i = 0; i < snap.Fields.Count; i++)
            {
                FieldState fs = snap.Fields[i];
                if (fs == null || fs.Value == null)
                { continue; }
                if (fs.Value is bool)
                {
                    // Any one of these bool fields being true marks the sequence as running. So
                    // does a positive counter such as currentEvent = 2 or step = 1, while 0 does
                    // not.
                    if ((bool)fs.Value && (fs.Name == "activated" || fs.Name == "inProgress"
                        || fs.Name == "running" || fs.Name == "playing" || fs.Name == "active"))
                    { return true; }
                }
                else if (fs.Value is int && (int)fs.Value > 0
                    && (fs.Name == "currentEvent" || fs.Name == "index" || fs.Name == "step"))
                { return true; }
            }
            return false;
        }
    }
}
