// Stand-in for Unity's player loop (UnityEngine.LowLevel, UnityEngine.PlayerLoop) and the frame driver EngineLoop that the host and tests call.
using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using PL = UnityEngine.PlayerLoop;
using LoopApi = UnityEngine.LowLevel.PlayerLoop;

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } public struct PhysicsFixedUpdate { } }
    public struct PreUpdate { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// Unity's struct also has updateFunction and loopConditionFunction, which this one lacks.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type?.Name ?? "";
    }

    public static class PlayerLoop
    {
        internal static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        static PlayerLoopSystem S(Type t, params Type[] subs)
        {
            var list = new PlayerLoopSystem[subs.Length];
            for (int i = 0; i < subs.Length; i++) list[i] = new PlayerLoopSystem { type = subs[i], subSystemList = new PlayerLoopSystem[0] };
            return new PlayerLoopSystem { type = t, subSystemList = list };
        }
        /// <summary>
        /// The default loop holds only these phases and a few script subsystems, while Unity's has
        /// many more subsystems under each phase, so a search for any other subsystem type finds
        /// nothing here.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                S(typeof(PL.Initialization)), S(typeof(PL.EarlyUpdate)),
                S(typeof(PL.FixedUpdate), typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate), typeof(PL.FixedUpdate.PhysicsFixedUpdate)),
                S(typeof(PL.PreUpdate)),
                S(typeof(PL.Update), typeof(PL.Update.ScriptRunBehaviourUpdate), typeof(PL.Update.ScriptRunDelayedDynamicFrameRate)),
                S(typeof(PL.PreLateUpdate), typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                S(typeof(PL.PostLateUpdate)),
            }
        };
        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_Current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_Current = loop; }
    }
}

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static Action<string> SceneBuilder;
        public static event Action BeforeInput;
        // Other stand-in parts subscribe (e.g. from their static constructor) to clear their own static state on Reset.
        internal static event Action Resetting;

        static bool s_InFrame;

        public static void Frame()
        {
            if (s_InFrame) throw new InvalidOperationException("EngineLoop.Frame is not re-entrant");
            s_InFrame = true;
            try
            {
                BeforeInput?.Invoke();
                InputSystem.InputSystem.Update();
                Time.BeginFrame();
                Run(LoopApi.s_Current);
                Camera[] cams = Camera.allCameras;
                Array.Sort(cams, (a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : a.GetInstanceID().CompareTo(b.GetInstanceID()));
                foreach (Camera c in cams) if (c) Guard(c.Render);
                Guard(() => GUIUtility.RunOnGUIPasses(Behaviours.WithOnGUI()));
                Coroutines.Run(Resume.EndOfFrame);
                Registry.RunDestroys();
                SceneManager.ProcessPending();
                Registry.RunDestroys();
            }
            finally
            {
                Time.s_InFixed = false;
                Time.frameCount++;
                s_InFrame = false;
            }
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        static void Run(PlayerLoopSystem s)
        {
            Type t = s.type;
            if (t == typeof(PL.FixedUpdate))
            {
                while (Time.NextFixedStep())
                {
                    Time.s_InFixed = true;
                    try { RunChildren(s); }
                    finally { Time.s_InFixed = false; }
                }
                return;
            }
            if (s.updateDelegate != null) Guard(() => s.updateDelegate());
            if (t == typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate)) Behaviours.Run(Msg.FixedUpdate);
            else if (t == typeof(PL.FixedUpdate.PhysicsFixedUpdate)) { Physics.Step(Time.fixedDeltaTime); Coroutines.Run(Resume.FixedUpdate); }
            else if (t == typeof(PL.Update.ScriptRunBehaviourUpdate)) Behaviours.Run(Msg.Update);
            else if (t == typeof(PL.Update.ScriptRunDelayedDynamicFrameRate)) { Coroutines.Run(Resume.Frame); Invokes.Run(); }
            else if (t == typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate)) Behaviours.Run(Msg.LateUpdate);
            RunChildren(s);
        }

        static void RunChildren(PlayerLoopSystem s)
        {
            if (s.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in s.subSystemList) Run(sub);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours.All)
                if (mb && mb.gameObject.activeInHierarchy) mb.Send(Msg.OnApplicationQuit);
            Application.RaiseQuitting();
            foreach (GameObject go in Registry.GameObjects.ToArray())
                if (go && go.transform.parent == null) go.DestroyNow();
            Registry.RunDestroys();
        }

        public static void Reset()
        {
            foreach (GameObject go in Registry.GameObjects.ToArray())
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
            }
            Registry.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            Time.Reset();
            Random.InitState(0);
            Physics.Reset();
            Application.Reset();
            SceneManager.Reset();
            LoopApi.s_Current = LoopApi.GetDefaultPlayerLoop();
            s_InFrame = false;
            EngineInput.ResetAll();
            Resetting?.Invoke();
        }
    }
}
