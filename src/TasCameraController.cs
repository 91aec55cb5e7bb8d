using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltrakillTAS
{
    /// <summary>
    /// Camera modes for the overlay. Third person renders from a chase camera behind the
    /// player. With the Show-playermodel setting on, the V1 model renders in freecam.
    /// </summary>
    public sealed class TasCameraController
    {
        /// <summary>
        /// Used when the plugin's third-person config entries are null.
        /// </summary>
        public const float DefaultThirdDistance = 4f;
        public const float DefaultThirdHeight = 0.5f;

        private readonly Plugin _plugin;
        private TasCameraMode _mode = TasCameraMode.FirstPerson;
        private bool _cursorFree;

        // ---------------------------------------------------------------------------------
        // Temporary camera poses. OnPreCull saves the main camera's current position/rotation,
        // applies the requested view, and OnPostRender restores it on the same camera.
        // ---------------------------------------------------------------------------------
        private bool _savedPose;
        private Camera _savedCamera;
        private Vector3 _savedPosition;
        private Quaternion _savedRotation;

        // ---------------------------------------------------------------------------------
        // V1 playermodel, cloned from the game's own model. The clone is an independent
        // hierarchy posed in world space each frame from the player's transform.
        // ---------------------------------------------------------------------------------
        private GameObject _v1Clone;
        private Transform _v1Root;
        private Vector3 _v1LocalPosition;
        private Quaternion _v1LocalRotation;
        private float _v1FootOffset;
        private float _v1NextSearch;
        private bool _v1Warned;
        private Animator _v1Anim;
        private Animator _v1SourceAnim;
        private AnimatorControllerParameter[] _v1SourceParams;
        private bool _v1ParamsRead;
        private bool _v1AnimWarned;
        // Fallback playback only (the clone normally copies the game's Animator directly).
        // The edge detection starts unprimed, so the first frame plays no transitions.
        private readonly HashSet<int> _v1BoolParams = new HashSet<int>();
        private bool _v1AnimPrimed;
        private bool _v1WasGrounded, _v1WasHeavy, _v1WasDashing, _v1WasJumping;
        // Renderers enabled for a found SkinnedMeshRenderer when no prefab clone is possible.
        private readonly List<Renderer> _v1BodyEnabled = new List<Renderer>();

        // ---------------------------------------------------------------------------------
        // Freecam viewmodel fix. The fist and gun live under the main camera; while the main
        // camera renders from an overlay pose, their renderers are forced off and restored
        // afterwards.
        // ---------------------------------------------------------------------------------
        private Transform _vmGunRoot, _vmFistRoot;
        private readonly List<Renderer> _vmRenderers = new List<Renderer>();
        private readonly List<bool> _vmWasForcedOff = new List<bool>();
        private readonly List<Renderer> _vmScratch = new List<Renderer>();
        /// <summary>
        /// Starts far in the past so the first hide always scans.
        /// </summary>
        private int _vmScanFrame = -1000;
        // True while the viewmodel renderers are forced off for the main camera's pass.
        private bool _vmHidden;
        // Camera transform moved to the freecam pose by ApplyView until its scope ends.
        private Transform _viewTransform;
        private Vector3 _viewPosition;
        private Quaternion _viewRotation;

        private Camera _hudCamera;
        private float _hudNextSearch;

        // ---------------------------------------------------------------------------------
        // Freecam viewmodel depth. The world depth in PostProcessV2_Handler.depthBuffer is
        // copied and cleared at the start of the HUD camera's pass and the copy is written back
        // after it, so freecam viewmodels are depth tested only against each other.
        // ---------------------------------------------------------------------------------
        private Camera _hudDepthCamera;
        private CommandBuffer _hudDepthClear, _hudDepthRestore;
        private RenderTexture _hudDepthCopy;
        private bool _hudDepthDisabled;

        public TasCameraController(Plugin plugin)
        {
            _plugin = plugin;
            // The chase and freecam poses are applied for one render pass at a time.
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        public void Dispose()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            // The callbacks are unhooked first so none runs while the viewmodels, depth buffers
            // and clone are torn down.
            RestoreViewmodelsAfterWorld();
            // The buffers are detached before they are released.
            EndHudDepthIsolation();
            if (_hudDepthCopy != null) UnityEngine.Object.Destroy(_hudDepthCopy);
            _hudDepthCopy = null;
            if (_hudDepthClear != null) _hudDepthClear.Release();
            if (_hudDepthRestore != null) _hudDepthRestore.Release();
            _hudDepthClear = _hudDepthRestore = null;
            DestroyV1Clone();
            ReleaseCursor();
        }

        public TasCameraMode Mode => _mode;

        /// <summary>True while freecam is active and its cursor has been released.</summary>
        public bool CursorFree => _cursorFree && _mode == TasCameraMode.Freecam;

        public string ModeName
        {
            get
            {
                switch (_mode)
                {
                    case TasCameraMode.ThirdPerson: return "third person";
                    case TasCameraMode.Freecam: return "freecam";
                    default: return "first person";
                }
            }
        }

        public void SetMode(TasCameraMode mode)
        {
            if (mode == _mode) return;
            if (_mode == TasCameraMode.Freecam && mode != TasCameraMode.Freecam)
            {
                // Leaving freecam from anywhere releases the cursor lock.
                _plugin.SetFreecam(false);
                ReleaseCursor();
            }
            _mode = mode;
            if (mode == TasCameraMode.Freecam)
            {
                // Entering freecam always starts with the cursor captured.
                _cursorFree = false;
                // SetFreecam is skipped when freecam is already on.
                if (!_plugin.FreecamActive) _plugin.SetFreecam(true);
            }
            _plugin.Toast("Camera: " + ModeName + ".", false);
        }

        /// <summary>
        /// Cycles through the enum values 0, 1 and 2 and wraps back to 0.
        /// </summary>
        public void CycleMode() => SetMode((TasCameraMode)(((int)_mode + 1) % 3));

        /// <summary>Toggles a real mouse cursor over the locked freecam view.</summary>
        public void ToggleCursor()
        {
            if (!_plugin.FreecamActive)
            {
                _plugin.Toast("The cursor is only released in freecam.", false);
                return;
            }
            // Releasing the cursor also pulls the mode into freecam.
            _mode = TasCameraMode.Freecam;
            _cursorFree = !_cursorFree;
            _plugin.Toast(_cursorFree
                ? "Cursor free: hover the path to inspect ticks, click to scrub."
                : "Cursor captured for fly look.", false);
        }

        public void ResetCamera()
        {
            _cursorFree = false;
            if (_mode == TasCameraMode.Freecam) _plugin.SetFreecam(false);
            _mode = TasCameraMode.FirstPerson;
            ReleaseCursor();
            _plugin.FreecamSpeed.Value = 12f;
            _plugin.Toast("Camera reset to first person.", false);
        }

        public void AdjustFreecamSpeed(float factor)
        {
            // Example: 12 × 1.25 = 15.0; 1.1 × 0.8 = 0.88 clamps to 1.0; 80 × 1.5 = 120 clamps to
            // 100.
            float value = Mathf.Clamp(_plugin.FreecamSpeed.Value * factor, 1f, 100f);
            // Stored rounded to one decimal, so 13.37 becomes 13.4.
            _plugin.FreecamSpeed.Value = Mathf.Round(value * 10f) / 10f;
            _plugin.Toast("Freecam speed " + _plugin.FreecamSpeed.Value.ToString("0.0") + " u/s.", false);
        }

        /// <summary>Freecam with Show-playermodel: the V1 playermodel clone when available, else
        /// the real body's skinned meshes. Otherwise the clone is destroyed and any enabled body
        /// renderers are disabled again.</summary>
        private void SyncV1Body()
        {
            // A destroyed first entry, as after a level change, empties the list so the search can
            // run again.
            if (_v1BodyEnabled.Count > 0 && _v1BodyEnabled[0] == null) _v1BodyEnabled.Clear();
            bool freeCam = _plugin.FreecamActive && _plugin.FreecamShowV1Body.Value;
            if (!freeCam)
            {
                DestroyV1Clone();
                for (int i = 0; i < _v1BodyEnabled.Count; i++)
                    if (_v1BodyEnabled[i] != null) _v1BodyEnabled[i].enabled = false;
                _v1BodyEnabled.Clear();
                return;
            }

            Transform player = _plugin.Bridge != null ? _plugin.Bridge.PlayerTransform : null;
            if (player == null) return;
            // The search runs at most once per real-time second while nothing is shown.
            if (_v1Clone == null && _v1BodyEnabled.Count == 0 && TimeController.RealTime >= _v1NextSearch)
            {
                _v1NextSearch = TimeController.RealTime + 1f;
                // The skinned-mesh fallback runs only when no clone could be made, and the warning
                // is logged once.
                if (!CreateV1Clone() && !EnableV1SkinnedMeshes(player) && !_v1Warned)
                {
                    _v1Warned = true;
                    _plugin.LogWarning("Show V1 playermodel: no V1 model found in this level.");
                }
            }
            if (_v1Clone != null && _v1Root != null)
            {
                PoseV1Clone(player);
                AnimateV1Clone();
            }
        }

        /// <summary>
        /// Instantiates a detached copy of the PlatformerMovement model and strips its scripts,
        /// rigidbodies and colliders, so the copy is display only.
        /// </summary>
        private bool CreateV1Clone()
        {
            GameBridge bridge = _plugin.Bridge;
            Type movementType = bridge != null ? bridge.FindType("PlatformerMovement") : null;
            if (movementType == null) return false;
            UnityEngine.Object[] movements;
            try { movements = UnityEngine.Object.FindObjectsOfType(movementType, true); }
            catch (Exception) { return false; }

            // Only the first movement component with a usable playerModel is cloned.
            for (int m = 0; m < movements.Length; m++)
            {
                Component pm = movements[m] as Component;
                if (pm == null || !pm.gameObject.scene.IsValid()) continue;
                // The member may hold the model's GameObject or a component on it.
                object model = bridge.GetMember(pm, new[] { "playerModel" });
                GameObject original = model as GameObject;
                if (original == null)
                {
                    Component modelComponent = model as Component;
                    original = modelComponent != null ? modelComponent.gameObject : null;
                }
                if (original == null) continue;

                GameObject holder = new GameObject("UKTAS V1 holder");
                // The holder starts inactive, so the copy is instantiated inactive in the
                // hierarchy and none of its scripts wake before they are stripped.
                holder.SetActive(false);
                GameObject clone = UnityEngine.Object.Instantiate(original, holder.transform, false);
                clone.name = "UKTAS V1 playermodel";

                // Strip in two passes, so components left over by the first are removed too.
                for (int pass = 0; pass < 2; pass++)
                {
                    // A component that another one requires cannot be destroyed while that one
                    // exists; the second pass removes those.
                    foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true)) StripComponent(script);
                    foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true)) StripComponent(body);
                    foreach (Collider shape in clone.GetComponentsInChildren<Collider>(true)) StripComponent(shape);
                }
                // Every part of the copy goes to the default layer.
                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;
                // Enable every renderer of the copy.
                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;

                Animator originalAnimator = bridge.GetMember(pm, AnimMember) as Animator;
                GameObject posedRoot = clone;
                Transform animatedChild = original.transform;
                Animator animator = null;
                if (originalAnimator != null)
                {
                    Transform animatorTransform = originalAnimator.transform;
                    if (animatorTransform == original.transform || animatorTransform.IsChildOf(original.transform))
                    {
                        string relative = RelativePath(original.transform, animatorTransform);
                        // An empty path means the Animator sits on the model root itself.
                        Transform cloneAnimator = relative.Length == 0 ? clone.transform : clone.transform.Find(relative);
                        animator = cloneAnimator != null ? cloneAnimator.GetComponent<Animator>() : null;
                    }
                    else if (original.transform.IsChildOf(animatorTransform))
                    {
                        // The Animator sits above the model: rebuild the chain of transforms
                        // between them and put a fresh Animator on its root.
                        GameObject posedParent = new GameObject("UKTAS V1 animator");
                        posedParent.transform.SetParent(holder.transform, false);
                        Transform previousParent = posedParent.transform;
                        var intermediateNames = new List<Transform>();
                        // Collects the parents from the model's parent up to, but not including,
                        // the Animator's transform; reversed, they are built top-down.
                        for (Transform link = original.transform.parent; link != null && link != animatorTransform; link = link.parent)
                            intermediateNames.Add(link);
                        intermediateNames.Reverse();
                        for (int a = 0; a < intermediateNames.Count; a++)
                        {
                            GameObject intermediate = new GameObject(intermediateNames[a].name);
                            Transform intermediateTransform = intermediate.transform;
                            intermediateTransform.SetParent(previousParent, false);
                            intermediateTransform.localPosition = intermediateNames[a].localPosition;
                            intermediateTransform.localRotation = intermediateNames[a].localRotation;
                            intermediateTransform.localScale = intermediateNames[a].localScale;
                            previousParent = intermediateTransform;
                        }
                        // Animator bindings resolve by transform names along the path, so the
                        // rebuilt chain and the copy carry the original names instead of the
                        // overlay name.
                        clone.name = original.name;
                        clone.transform.SetParent(previousParent, false);
                        clone.transform.localPosition = original.transform.localPosition;
                        clone.transform.localRotation = original.transform.localRotation;
                        clone.transform.localScale = original.transform.localScale;
                        animator = posedParent.AddComponent<Animator>();
                        // Reuse the real controller and avatar.
                        animator.runtimeAnimatorController = originalAnimator.runtimeAnimatorController;
                        animator.avatar = originalAnimator.avatar;
                        posedRoot = posedParent;
                        // The pose offset is then measured for the Animator's transform, which the
                        // fresh root stands in for.
                        animatedChild = animatorTransform;
                    }
                }
                if (animator == null) animator = clone.GetComponentInChildren<Animator>(true);
                if (animator != null)
                {
                    animator.enabled = true;
                    // The animation must not move the root, since PoseV1Clone sets its world pose
                    // each frame.
                    animator.applyRootMotion = false;
                    // The copy keeps animating even when its renderers are off screen.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // The clone's scripts were stripped, so animation events would find no
                    // receiver; the clone animates with events off.
                    animator.fireEvents = false;
                }

                // Offset of the animated transform in the movement component's space, taken from
                // the live original; PoseV1Clone reapplies it to the player each frame.
                _v1LocalPosition = pm.transform.InverseTransformPoint(animatedChild.position);
                _v1LocalRotation = Quaternion.Inverse(pm.transform.rotation) * animatedChild.rotation;
                // With worldPositionStays false the local values are kept, so the detached root
                // starts from its old local pose; its scale is then replaced with the world scale.
                posedRoot.transform.SetParent(null, false);
                // Detached at the world scale of the animated transform.
                posedRoot.transform.localScale = animatedChild.lossyScale;
                // Activated only after the hierarchy is detached.
                clone.SetActive(true);
                posedRoot.SetActive(true);
                // The holder is destroyed only after the posed root has left it; destroying it
                // earlier would take the copy with it.
                UnityEngine.Object.Destroy(holder);

                // Measure to the lowest actual geometry.
                float footOffset = 0f;
                bool haveFoot = false;
                // Example: a root at y 1.0 and a lowest renderer bound at y 0.2 give an offset of
                // -0.8; PoseV1Clone then puts the root 0.8 above the collider's bottom.
                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    float offset = renderer.bounds.min.y - posedRoot.transform.position.y;
                    footOffset = haveFoot ? Mathf.Min(footOffset, offset) : offset;
                    haveFoot = true;
                }
                // With no renderers the root itself is stood on the collider's bottom.
                _v1FootOffset = haveFoot ? footOffset : 0f;

                // _v1Clone is the posed root, so destroying it removes a rebuilt Animator chain
                // along with the copy.
                _v1Clone = posedRoot;
                _v1Root = posedRoot.transform;
                _v1Anim = animator;
                _v1SourceAnim = originalAnimator;
                _v1SourceParams = null;
                _v1ParamsRead = false;
                // A new clone starts unprimed, so its first fallback frame plays no one-shot
                // states.
                _v1AnimPrimed = false;
                // Logged at most once for this controller.
                if (animator == null && !_v1AnimWarned)
                {
                    _v1AnimWarned = true;
                    _plugin.LogWarning("Show V1 playermodel: the model has no Animator; it is shown unanimated.");
                }
                return true;
            }
            return false;
        }

        private void DestroyV1Clone()
        {
            if (_v1Clone != null) UnityEngine.Object.Destroy(_v1Clone);
            _v1Clone = null;
            _v1Root = null;
            _v1Anim = null;
            _v1SourceAnim = null;
            _v1SourceParams = null;
            _v1ParamsRead = false;
            _v1AnimPrimed = false;
        }

        private static string RelativePath(Transform root, Transform target)
        {
            string result = "";
            // Builds "a/b/c" below root, root excluded; returns an empty string when target is
            // root.
            for (Transform t = target; t != null && t != root; t = t.parent)
                result = result.Length == 0 ? t.name : t.name + "/" + result;
            return result;
        }

        /// <summary>
        /// Copies the real model's Animator state when it is active and uses the clone's
        /// controller; otherwise drives the clone from the player's movement state.
        /// </summary>
        private void AnimateV1Clone()
        {
            Animator anim = _v1Anim;
            // Set and Play calls need an initialized, active Animator with a controller.
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null || !anim.isInitialized) return;
            Animator source = _v1SourceAnim;
            // Parameter and state hashes only match when both Animators use the same controller,
            // so copying is limited to that case.
            if (source != null && source.isActiveAndEnabled && source.isInitialized
                && source.runtimeAnimatorController == anim.runtimeAnimatorController)
            {
                CopyV1Animator(source, anim);
                // Clearing the primed flag makes a later switch to fallback playback start without
                // stale edges, so no one-shot fires on its first frame.
                _v1AnimPrimed = false;
                return;
            }
            DriveV1AnimatorFromPlayer(anim);
        }

        /// <summary>
        /// Copies speed, parameters, layer weights and current states; a state is replayed when
        /// it differs or has drifted by more than 0.05 normalized time.
        /// </summary>
        private void CopyV1Animator(Animator source, Animator target)
        {
            target.speed = source.speed;
            // Read once per clone; CreateV1Clone and DestroyV1Clone clear the cache.
            if (_v1SourceParams == null) _v1SourceParams = source.parameters;
            for (int i = 0; i < _v1SourceParams.Length; i++)
            {
                AnimatorControllerParameter parameter = _v1SourceParams[i];
                int hash = parameter.nameHash;
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Float: target.SetFloat(hash, source.GetFloat(hash)); break;
                    case AnimatorControllerParameterType.Int: target.SetInteger(hash, source.GetInteger(hash)); break;
                    case AnimatorControllerParameterType.Bool: target.SetBool(hash, source.GetBool(hash)); break;
                    case AnimatorControllerParameterType.Trigger:
                        // A pending trigger reads as true through GetBool, so the target's trigger
                        // mirrors the source's.
                        if (source.GetBool(hash)) target.SetTrigger(hash);
                        else target.ResetTrigger(hash);
                        break;
                }
            }
            int layers = Mathf.Min(source.layerCount, target.layerCount);
            for (int layer = 0; layer < layers; layer++)
            {
                // Layer 0 is skipped because the base layer's weight is always 1.
                if (layer > 0) target.SetLayerWeight(layer, source.GetLayerWeight(layer));
                var sourceState = source.GetCurrentAnimatorStateInfo(layer);
                var targetState = target.GetCurrentAnimatorStateInfo(layer);
                // Example: source 0.40 against target 0.43 is left alone; against 0.46 the target
                // is replayed at 0.40.
                if (sourceState.fullPathHash != targetState.fullPathHash
                    || Mathf.Abs(sourceState.normalizedTime - targetState.normalizedTime) > 0.05f)
                    target.Play(sourceState.fullPathHash, layer, sourceState.normalizedTime);
            }
        }

        private static readonly string[] AnimMember = { "anim" };
        private static readonly string[] GroundMember = { "gc" };
        private static readonly string[] OnGroundMember = { "onGround" };
        private static readonly string[] HeavyFallMember = { "heavyFall" };
        private static readonly string[] SlidingMember = { "sliding" };
        private static readonly string[] BoostMember = { "boost" };
        private static readonly string[] JumpingMember = { "jumping" };
        private static readonly string[] WalkingMember = { "walking" };
        private static readonly string[] BodyMember = { "rb" };
        private static readonly int RunningParam = Animator.StringToHash("Running");
        private static readonly int InAirParam = Animator.StringToHash("InAir");
        private static readonly int SlidingParam = Animator.StringToHash("Sliding");
        private static readonly int SpinningParam = Animator.StringToHash("Spinning");

        /// <summary>
        /// Fallback playback: sets the controller's locomotion bools from the NewMovement state
        /// and plays one-shot states (landing, slam, dash, jump) when that state changes.
        /// </summary>
        private void DriveV1AnimatorFromPlayer(Animator anim)
        {
            GameBridge bridge = _plugin.Bridge;
            object nm = bridge != null ? bridge.NewMovement : null;
            if (nm == null) return;

            if (!_v1ParamsRead)
            {
                _v1ParamsRead = true;
                _v1BoolParams.Clear();
                AnimatorControllerParameter[] ps = anim.parameters;
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].type == AnimatorControllerParameterType.Bool) _v1BoolParams.Add(ps[i].nameHash);
            }

            object groundCheck = bridge.GetMember(nm, GroundMember);
            // Without a ground check object the player counts as grounded and never as
            // heavy-falling.
            bool grounded = groundCheck == null || ReadBool(bridge, groundCheck, OnGroundMember);
            bool heavy = groundCheck != null && ReadBool(bridge, groundCheck, HeavyFallMember);
            bool sliding = ReadBool(bridge, nm, SlidingMember);
            // A boost during a slide does not count as a dash.
            bool dashing = ReadBool(bridge, nm, BoostMember) && !sliding;
            bool jumping = ReadBool(bridge, nm, JumpingMember);
            bool walking = ReadBool(bridge, nm, WalkingMember);
            Rigidbody body = bridge.GetMember(nm, BodyMember) as Rigidbody;
            Vector3 v = body != null ? body.velocity : Vector3.zero;
            // Horizontal speed only: a velocity of (3, -10, 4) gives 5.
            float speed = new Vector2(v.x, v.z).magnitude;

            // Running needs the ground, no slide, and either the walking flag or more than 1.5
            // units per second.
            SetV1Bool(anim, RunningParam, grounded && !sliding && (walking || speed > 1.5f));
            SetV1Bool(anim, InAirParam, !grounded);
            SetV1Bool(anim, SlidingParam, sliding);
            SetV1Bool(anim, SpinningParam, false);

            // Each one-shot state plays once, on the frame the movement state changes.
            if (_v1AnimPrimed)
            {
                if (grounded && !_v1WasGrounded)
                {
                    // A landing during or right after a heavy fall plays SlamEnd, checked against
                    // this and the previous frame; a landing into a slide plays nothing.
                    if (_v1WasHeavy || heavy) PlayV1State(anim, "SlamEnd");
                    else if (!sliding) PlayV1State(anim, "Landing");
                }
                // SlamStart plays only on the first airborne frame of a heavy fall.
                if (heavy && !_v1WasHeavy && !grounded) PlayV1State(anim, "SlamStart");
                if (dashing && !_v1WasDashing) PlayV1State(anim, "Dash");
                if (jumping && !_v1WasJumping) PlayV1State(anim, "Jump");
            }
            _v1AnimPrimed = true;
            _v1WasGrounded = grounded;
            _v1WasHeavy = heavy;
            _v1WasDashing = dashing;
            _v1WasJumping = jumping;
        }

        private static bool ReadBool(GameBridge bridge, object target, string[] member)
        {
            object value = bridge.GetMember(target, member);
            // A missing member or a non-bool value reads as false.
            return value is bool && (bool)value;
        }

        /// <summary>Bool parameters are set only when the controller declares them.</summary>
        private void SetV1Bool(Animator anim, int hash, bool value)
        {
            // Unity warns about unknown parameter names, so undeclared ones are skipped.
            if (_v1BoolParams.Contains(hash)) anim.SetBool(hash, value);
        }

        /// <summary>Plays a controller state from its start, looking it up by short name on
        /// every layer, then by its full path on the base layer; a miss leaves the current
        /// state untouched.</summary>
        private static void PlayV1State(Animator anim, string name)
        {
            int shortHash = Animator.StringToHash(name);
            for (int layer = 0; layer < anim.layerCount; layer++)
                if (anim.HasState(layer, shortHash))
                {
                    anim.Play(shortHash, layer, 0f);
                    return;
                }
            // Only the base layer is tried under its default "Base Layer" path.
            int fullHash = Animator.StringToHash("Base Layer." + name);
            if (anim.layerCount > 0 && anim.HasState(0, fullHash)) anim.Play(fullHash, 0, 0f);
        }

        private static void StripComponent(Component component)
        {
            if (component == null) return;
            // DestroyImmediate removes the component at once, so later scans no longer return it
            // and nothing stripped is still present when the copy is activated; a deferred Destroy
            // would still be there then.
            try { UnityEngine.Object.DestroyImmediate(component); }
            catch (Exception) { }
        }

        private void PoseV1Clone(Transform player)
        {
            Vector3 world = player.TransformPoint(_v1LocalPosition);
            // Stand the clone's lowest geometry on the bottom of the player's collider.
            {
                Collider floor = player.GetComponent<Collider>();
                // Without a collider the height comes from the transformed offset alone.
                if (floor != null) world.y = floor.bounds.min.y - _v1FootOffset;
            }
            // Root motion is off: the posed root supplies the world pose (yaw included) as
            // CreateV1Clone measured it.
            _v1Root.SetPositionAndRotation(world, player.rotation * _v1LocalRotation);
        }

        /// <summary>
        /// Fallback when no model can be cloned: enables the player's disabled skinned meshes.
        /// </summary>
        private bool EnableV1SkinnedMeshes(Transform player)
        {
            SkinnedMeshRenderer[] renderers = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Renderers that were already enabled are left out, so turning the list off later
                // touches only what this method turned on.
                if (renderers[i] == null || renderers[i].enabled) continue;
                if (renderers[i].sharedMesh == null) continue;
                // Skip anything that sits under a camera.
                if (renderers[i].GetComponentInParent<Camera>() != null) continue;
                renderers[i].enabled = true;
                _v1BodyEnabled.Add(renderers[i]);
            }
            return _v1BodyEnabled.Count > 0;
        }

        public void Tick()
        {
            // Undo anything a missed OnPostRender left behind.
            RestoreViewmodelsAfterWorld();
            EndHudDepthIsolation();
            SyncV1Body();
            // If the plugin left freecam, the mode falls back to first person.
            if (_mode == TasCameraMode.Freecam && !_plugin.FreecamActive)
            {
                _mode = TasCameraMode.FirstPerson;
                ReleaseCursor();
            }
            else if (_plugin.FreecamActive && _mode != TasCameraMode.Freecam)
            {
                // Freecam toggled by another path: follow.
                _mode = TasCameraMode.Freecam;
                _cursorFree = false;
            }
        }

        private void ReleaseCursor()
        {
            _cursorFree = false;
        }

        /// <summary>
        /// In third person or freecam, moves the main camera to the chase or freecam pose for
        /// this render pass and hides the viewmodels; OnPostRender restores it. Other cameras may
        /// start the HUD viewmodel pass. Nothing changes while the video recorder renders.
        /// </summary>
        private void OnPreCull(Camera camera)
        {
            // Queried for every camera, since the HUD pass also depends on whether freecam is on.
            bool freecam = _plugin.TryGetFreecamPose(out Vector3 position, out Quaternion rotation);
            if ((_mode == TasCameraMode.ThirdPerson || freecam) && camera != null)
            {
                if (_plugin.Video != null && _plugin.Video.Rendering)
                {
                    // Pass rendering through unchanged while the video recorder renders.
                    return;
                }
                // Any other camera may be the HUD camera, whose pass is handled separately.
                if (camera != Camera.main)
                {
                    BeginViewmodelPass(camera, freecam);
                    return;
                }
                Transform main = _plugin.Bridge != null ? _plugin.Bridge.PlayerTransform : null;
                // Without a player nothing is saved, so OnPostRender leaves the camera alone.
                if (main == null) return;
                Transform t = camera.transform;
                _savedCamera = camera;
                _savedPosition = t.position;
                _savedRotation = t.rotation;
                // The pose is saved before the viewmodels are hidden and the camera moved, so
                // OnPostRender can undo both.
                _savedPose = true;
                HideViewmodelsForWorld(t);
                if (freecam)
                {
                    t.SetPositionAndRotation(position, rotation);
                }
                else
                {
                    // Chase camera behind and above the first-person pose, looking at it.
                    Vector3 pivot = _savedPosition;
                    Vector3 back = -(_savedRotation * Vector3.forward);
                    float distance = _plugin.ThirdPersonDistance != null ? _plugin.ThirdPersonDistance.Value : DefaultThirdDistance;
                    float height = _plugin.ThirdPersonHeight != null ? _plugin.ThirdPersonHeight.Value : DefaultThirdHeight;
                    // The 0.5 distance floor keeps the look direction nonzero even at height 0.
                    // Example: a camera at (0, 1.5, 0) facing +z with distance 4 and height 0.5
                    // sits at (0, 2, -4) looking down at (0, 1.5, 0).
                    Vector3 chasePosition = pivot + back * Mathf.Max(0.5f, distance) + Vector3.up * height;
                    Quaternion chaseRotation = Quaternion.LookRotation(pivot - chasePosition, Vector3.up);
                    t.SetPositionAndRotation(chasePosition, chaseRotation);
                }
            }
        }

        /// <summary>
        /// Moves the game's camera transform to the freecam pose until the returned scope is
        /// disposed, which restores the previous pose.
        /// </summary>
        public ViewScope ApplyView()
        {
            var scope = new ViewScope();
            // A second call while a view is applied returns an empty scope, so only the outermost
            // scope restores the pose.
            if (_viewTransform != null || !_plugin.TryGetFreecamPose(out Vector3 p, out Quaternion q)
                || _plugin.Bridge == null || !_plugin.Bridge.TryGetCameraTransform(out Transform cameraTransform)
                || cameraTransform == null) return scope;
            _viewTransform = cameraTransform;
            _viewPosition = cameraTransform.position;
            _viewRotation = cameraTransform.rotation;
            cameraTransform.SetPositionAndRotation(p, q);
            scope.Owner = this;
            return scope;
        }

        private void EndView()
        {
            // Puts back the pose saved by ApplyView.
            if (_viewTransform != null) _viewTransform.SetPositionAndRotation(_viewPosition, _viewRotation);
            _viewTransform = null;
        }

        private void OnPostRender(Camera camera)
        {
            if (camera == null) return;
            // The depth buffers come off right after the HUD camera's pass, so no other pass runs
            // them.
            if (camera == _hudDepthCamera) EndHudDepthIsolation();
            // Only the camera whose pose was saved restores it.
            if (!_savedPose || camera != _savedCamera) return;
            _savedPose = false;
            camera.transform.SetPositionAndRotation(_savedPosition, _savedRotation);
            RestoreViewmodelsAfterWorld();
        }

        /// <summary>Forces the gun and fist renderers under the given camera off and remembers
        /// their previous state; the renderer list is rescanned when the roots change or every
        /// 30 frames.</summary>
        private void HideViewmodelsForWorld(Transform cameraTransform)
        {
            // Restoring first keeps a set that is still hidden from being recorded as its own
            // original state.
            RestoreViewmodelsAfterWorld();
            GameBridge bridge = _plugin.Bridge;
            if (bridge == null) return;
            Transform gun = TransformOf(bridge.GunControl);
            Transform fist = TransformOf(bridge.FistControl);
            // Only viewmodels under the rendering camera are hidden.
            if (gun != null && !gun.IsChildOf(cameraTransform)) gun = null;
            if (fist != null && !fist.IsChildOf(cameraTransform)) fist = null;
            // Example: with a scan at frame 100 and unchanged roots, the list is reused through
            // frame 130 and rescanned at 131.
            if (gun != _vmGunRoot || fist != _vmFistRoot || Time.frameCount - _vmScanFrame > 30)
            {
                _vmGunRoot = gun;
                _vmFistRoot = fist;
                _vmScanFrame = Time.frameCount;
                _vmRenderers.Clear();
                AddViewmodelRenderers(gun);
                // A renderer listed twice would record its own forced-off state on the second
                // entry and stay hidden after the restore, so a shared gun and fist root is
                // scanned once.
                if (fist != gun) AddViewmodelRenderers(fist);
            }
            _vmWasForcedOff.Clear();
            for (int i = 0; i < _vmRenderers.Count; i++)
            {
                Renderer r = _vmRenderers[i];
                // A null entry still gets a value, keeping both lists aligned by index.
                bool wasOff = r != null && r.forceRenderingOff;
                _vmWasForcedOff.Add(wasOff);
                if (r != null) r.forceRenderingOff = true;
            }
            _vmHidden = true;
        }

        private void AddViewmodelRenderers(Transform root)
        {
            if (root == null) return;
            _vmScratch.Clear();
            root.GetComponentsInChildren<Renderer>(true, _vmScratch);
            _vmRenderers.AddRange(_vmScratch);
            _vmScratch.Clear();
        }

        private void RestoreViewmodelsAfterWorld()
        {
            if (!_vmHidden) return;
            _vmHidden = false;
            // The shorter list bounds the loop in case the two differ in length.
            int count = Mathf.Min(_vmRenderers.Count, _vmWasForcedOff.Count);
            for (int i = 0; i < count; i++)
            {
                Renderer r = _vmRenderers[i];
                if (r != null) r.forceRenderingOff = _vmWasForcedOff[i];
            }
        }

        private static Transform TransformOf(object value)
        {
            Component component = value as Component;
            return component != null ? component.transform : null;
        }

        private void BeginViewmodelPass(Camera camera, bool freecam)
        {
            Camera hud = FindHudCamera();
            if (hud == null || camera != hud) return;
            // If the saved main camera pose is still applied, restore it before the HUD camera
            // below it renders.
            if (_savedPose && _savedCamera != null && camera.transform.IsChildOf(_savedCamera.transform))
            {
                // The flag is cleared so OnPostRender does not restore a second time.
                _savedPose = false;
                _savedCamera.transform.SetPositionAndRotation(_savedPosition, _savedRotation);
                RestoreViewmodelsAfterWorld();
            }
            if (freecam)
            {
                // Depth is isolated only for freecam; the chase camera keeps the shared depth.
                BeginHudDepthIsolation(camera);
            }
        }

        private Camera FindHudCamera()
        {
            if (_hudCamera != null) return _hudCamera;
            if (TimeController.RealTime < _hudNextSearch) return null;
            _hudNextSearch = TimeController.RealTime + 1f;
            GameBridge bridge = _plugin.Bridge;
            if (bridge == null) return null;
            object controller = bridge.CameraController;
            Camera found = controller != null ? bridge.GetMember(controller, HudCameraMember) as Camera : null;
            if (found == null)
            {
                UnityEngine.Object post = FindPostProcess();
                found = post != null ? bridge.GetMember(post, HudCamMember) as Camera : null;
            }
            _hudCamera = found;
            return found;
        }

        private UnityEngine.Object _postProcess;
        private float _postProcessNextSearch;

        private UnityEngine.Object FindPostProcess()
        {
            if (_postProcess != null) return _postProcess;
            if (TimeController.RealTime < _postProcessNextSearch) return null;
            _postProcessNextSearch = TimeController.RealTime + 1f;
            Type type = _plugin.Bridge != null ? _plugin.Bridge.FindType("PostProcessV2_Handler") : null;
            if (type == null) return null;
            try { _postProcess = UnityEngine.Object.FindObjectOfType(type); }
            catch (Exception) { _postProcess = null; }
            return _postProcess;
        }

        /// <summary>
        /// Attaches command buffers to the HUD camera that copy and clear the world depth in
        /// PostProcessV2_Handler.depthBuffer before its opaque pass and write the copy back after
        /// its transparent pass. Disabled for good when textures cannot be copied or setup fails.
        /// </summary>
        private void BeginHudDepthIsolation(Camera camera)
        {
            // Any earlier attachment is removed first, so each buffer is attached at most once.
            EndHudDepthIsolation();
            if (_hudDepthDisabled) return;
            if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
            {
                _hudDepthDisabled = true;
                _plugin.LogWarning("Freecam: this GPU cannot copy textures; viewmodels are depth tested against the freecam view.");
                return;
            }
            UnityEngine.Object post = FindPostProcess();
            var depth = post != null ? _plugin.Bridge.GetMember(post, DepthBufferMember) as RenderTexture : null;
            if (depth == null || !depth.IsCreated()) return; // Try again next pass.
            try
            {
                // CopyTexture needs a matching size and format, so the copy is rebuilt whenever
                // the depth buffer's layout changes, such as after a resolution change.
                if (_hudDepthCopy == null || !SameLayout(_hudDepthCopy, depth))
                {
                    if (_hudDepthCopy != null) UnityEngine.Object.Destroy(_hudDepthCopy);
                    _hudDepthCopy = new RenderTexture(depth.descriptor);
                    _hudDepthCopy.name = "UKTAS freecam depth";
                    _hudDepthCopy.Create();
                }
                if (_hudDepthClear == null)
                {
                    _hudDepthClear = new CommandBuffer { name = "UKTAS freecam viewmodel depth clear" };
                    _hudDepthRestore = new CommandBuffer { name = "UKTAS freecam viewmodel depth restore" };
                }
                _hudDepthClear.Clear();
                _hudDepthClear.CopyTexture(depth, _hudDepthCopy);
                // Clears depth only; colour is kept.
                _hudDepthClear.ClearRenderTarget(true, false, Color.clear);
                _hudDepthRestore.Clear();
                _hudDepthRestore.CopyTexture(_hudDepthCopy, depth);
                // Save and clear before the opaque pass; write back after the transparent pass.
                camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _hudDepthClear);
                camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _hudDepthRestore);
                _hudDepthCamera = camera;
            }
            catch (Exception exception)
            {
                // A failed setup switches isolation off for this controller's lifetime; a missing
                // depth texture does not.
                _hudDepthDisabled = true;
                _plugin.LogWarning("Freecam viewmodel depth isolation disabled: " + exception.Message);
                EndHudDepthIsolation();
            }
        }

        /// <summary>Detaches the depth command buffers from the HUD camera.</summary>
        private void EndHudDepthIsolation()
        {
            Camera camera = _hudDepthCamera;
            _hudDepthCamera = null;
            // With no buffers created, nothing was attached.
            if (camera == null || _hudDepthClear == null) return;
            try
            {
                camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, _hudDepthClear);
                camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _hudDepthRestore);
            }
            catch (Exception) { }
        }

        private static bool SameLayout(RenderTexture a, RenderTexture b) =>
            a.width == b.width && a.height == b.height && a.volumeDepth == b.volumeDepth
            && a.dimension == b.dimension && a.graphicsFormat == b.graphicsFormat
            && a.depthStencilFormat == b.depthStencilFormat && a.antiAliasing == b.antiAliasing;

        private static readonly string[] HudCameraMember = { "hudCamera" };
        private static readonly string[] HudCamMember = { "hudCam" };
        private static readonly string[] DepthBufferMember = { "depthBuffer" };

        public struct ViewScope : IDisposable
        {
            internal TasCameraController Owner;
            /// <summary>
            /// A default scope has no owner, and disposing it does nothing.
            /// </summary>
            public void Dispose() { Owner?.EndView(); }
        }
    }
}
