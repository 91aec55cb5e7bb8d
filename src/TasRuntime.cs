using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    /// <summary>
    /// The per-frame driver. Update runs the plugin's tick every frame. An Input System onBeforeUpdate
    /// heartbeat keeps the driver alive independently of Update: it recreates the host object when it was
    /// destroyed and, when no Update has run for more than NoTickThreshold frames, moves the host into the
    /// active scene and drives the ticks itself.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    public sealed class TasRuntime : MonoBehaviour
    {
        public static TasRuntime Instance { get; private set; }

        private const string HostName = "ULTRAKILL_TAS_Runtime";
        // Frames without an executed Update before the stall is reported.
        private const int NoTickThreshold = 120;

        private static Plugin _state;
        private static bool _heartbeatRegistered;
        // Set once the driver has been moved into the active scene after a stall.
        private static bool _sceneResident;
        private static bool _reportedNoTick;

        public static void Install(Plugin plugin)
        {
            // _state is set before Create because Log returns silently without it.
            _state = plugin;
            Create(false, "startup");
            // Install may run again; it then creates another host but never subscribes the
            // heartbeat twice.
            if (_heartbeatRegistered)
                return;
            _heartbeatRegistered = true;
            try
            {
                InputSystem.onBeforeUpdate += Heartbeat;
                Log("Frame driver installed on " + HostName + " with an Input System heartbeat.", false);
            }
            catch (Exception exception)
            {
                Log("Could not register the frame heartbeat: " + exception.Message, true);
            }
        }

        private static void Create(bool sceneResident, string reason)
        {
            var host = new GameObject(HostName);
            // A scene-resident host unloads with its scene; the heartbeat then recreates it, again
            // scene-resident.
            if (!sceneResident)
                DontDestroyOnLoad(host);
            Instance = host.AddComponent<TasRuntime>();
            // A new host gets a full NoTickThreshold window before it is treated as stalled.
            _lastTickFrame = SimulationFreeze.FrameCount;
            _reportedNoTick = false;
            if (reason != "startup")
                Log("Frame driver recreated (" + reason + ") at frame " + Time.frameCount +
                    " in scene '" + SceneManager.GetActiveScene().name + "'.", true);
        }

        // Runs before every Input System update, independent of whether Update still runs.
        private static void Heartbeat()
        {
            var plugin = _state;
            if (ReferenceEquals(plugin, null) || Plugin.Quitting)
                return;
            plugin.EnsureFrameEnd();
            plugin.HookSceneEvents();
            // ReferenceEquals tests the C# reference, not Unity's destroyed-object equality;
            // OnDestroy clears Instance so this branch sees the loss.
            if (ReferenceEquals(Instance, null))
            {
                Create(_sceneResident, "destroyed");
                return;
            }
            int stalled = SimulationFreeze.FrameCount - _lastTickFrame;
            // For example, 121 frames without Update make the heartbeat take over.
            if (stalled <= NoTickThreshold)
                return;
            // The move into the scene and the warning happen once. Later stalled heartbeats only
            // tick.
            if (!_reportedNoTick)
            {
                _reportedNoTick = true;
                _sceneResident = true;
                // The driver stopped receiving Update; sink it into the loaded scene.
                var scene = SceneManager.GetActiveScene();
                var host = Instance.gameObject;
                if (scene.IsValid() && scene.isLoaded && host.scene != scene)
                    SceneManager.MoveGameObjectToScene(host, scene);
                Log("Frame driver was not ticked for " + stalled +
                    " frames; moved it into scene '" + scene.name + "' and is driving ticks from the heartbeat.", true);
            }
            // Once Update runs again, it refreshes _lastTickFrame and the heartbeat stops ticking.
            plugin.Tick();
        }

        private static int _lastTickFrame = -1;

        private void Update()
        {
            RunUpdate();
        }

        internal static void RunUpdate()
        {
            // The frame is recorded before the plugin check, so the stall detector sees every
            // Update.
            _lastTickFrame = SimulationFreeze.FrameCount;
            var plugin = _state;
            if (ReferenceEquals(plugin, null))
                return;
            FastForwardProfiler.FrameStart(plugin, _lastTickFrame);
            long profileUpdate = FastForwardProfiler.Now();
            plugin.Tick();
            FastForwardProfiler.AddUpdate(FastForwardProfiler.Ms(profileUpdate));
        }

        private void OnGUI()
        {
            var plugin = _state;
            if (ReferenceEquals(plugin, null))
                return;
            plugin.DrawGui();
        }

        private void OnDestroy()
        {
            // Only the current host clears Instance, so destroying an older host never drops a
            // newer one.
            if (ReferenceEquals(Instance, this))
                Instance = null;
            if (Plugin.Quitting || !Application.isPlaying)
                return;
            Log("Frame driver destroyed at frame " + Time.frameCount +
                " in scene '" + SceneManager.GetActiveScene().name + "'; the heartbeat will recreate it.", true);
        }

        private static void Log(string message, bool warning)
        {
            var plugin = _state;
            if (ReferenceEquals(plugin, null))
                return;
            try
            {
                if (warning)
                    plugin.LogWarning(message);
                else
                    plugin.LogInfo(message);
            }
            catch
            {
            }
        }
    }
}
