// Stand-in for the engine's own per-frame systems (animation, particles, navigation, audio clocks) and the reset of the rendering/audio statics.
namespace UnityEngine
{
    internal static class FrameSystems
    {
        private static bool s_hooked;

        // Called from Camera's static constructor, which the frame loop reaches on its first frame.
        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.BeforeInput += Advance;
            EngineLoop.Resetting += Reset;
        }

        // Runs at the start of each frame with the previous frame's times, i.e. after that frame's scripts, as Unity's own systems do.
        private static void Advance()
        {
            float dt = Time.deltaTime, unscaled = Time.unscaledDeltaTime;
            foreach (AI.NavMeshAgent a in Object.FindObjectsOfType<AI.NavMeshAgent>()) a.Step(dt);
            foreach (Animator a in Object.FindObjectsOfType<Animator>()) a.Update(dt);
            foreach (ParticleSystem p in Object.FindObjectsOfType<ParticleSystem>()) p.Step(dt);
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>()) s.Step(unscaled);
            FrameTimingManager.EndFrame();
        }

        private static void Reset()
        {
            Camera.onPreCull = Camera.onPreRender = Camera.onPostRender = null;
            RenderTexture.active = null;
            AudioRenderer.Stop();
            AudioListener.pause = false;
            AudioListener.volume = 1f;
            AudioSettings.speakerMode = AudioSpeakerMode.Stereo;
            QualitySettings.vSyncCount = 1;
            QualitySettings.maxQueuedFrames = 2;
        }
    }
}
