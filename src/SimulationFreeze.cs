using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;

namespace UltrakillTAS
{
    // Full freeze: on a frame the clock withholds, the game's own behaviours must not run at all,
    // not even for the microsecond the frozen capture delta lets through. While the clock is
    // attached, a switch at the end of every frame reads TimeController.WantsFullFreeze and swaps
    // the engine's player loop for the next frame:
    //
    //   running  the loop found at Attach, plus the switch
    //   frozen   the same loop without the script phases (FixedUpdate, physics, Update,
    //            coroutines and Invokes, LateUpdate); the tool's tick (TasRuntime.RunUpdate) takes
    //            the place of Update and its end of frame (Plugin.RunFrozenLateUpdate) the place
    //            of LateUpdate
    //
    // Input, rendering and OnGUI are not script phases, so the window, the HUD and the hotkeys
    // keep working while the game stands still.
    public static class SimulationFreeze
    {
        // Type tags of the systems this class inserts.
        private struct FreezeSwitch { }
        private struct FrozenUpdate { }
        private struct FrozenLateUpdate { }

        private static Plugin _plugin;
        private static TimeController _clock;
        private static bool _attached;
        private static bool _canFreeze;
        private static PlayerLoopSystem _original;
        private static PlayerLoopSystem _running;
        private static PlayerLoopSystem _frozen;

        // One per rendered frame, frozen or not. Ticks, the GUI cache and the input guards use it
        // to do their work once per frame however often they are reached.
        public static int FrameCount => Time.frameCount;

        // True on a frame that runs under the frozen loop.
        public static bool Frozen { get; private set; }

        public static void Attach(Plugin plugin, TimeController clock)
        {
            // Plugin and clock are rebound on every call. The loops are built again only when
            // the engine's current loop no longer holds the switch (someone replaced it).
            _plugin = plugin;
            _clock = clock;
            if (_attached && Holds(PlayerLoop.GetCurrentPlayerLoop(), typeof(FreezeSwitch)))
            {
                return;
            }
            _attached = false;

            try
            {
                _original = PlayerLoop.GetCurrentPlayerLoop();
                if (_original.subSystemList == null || _original.subSystemList.Length == 0)
                {
                    _original = PlayerLoop.GetDefaultPlayerLoop();
                }
                int replaced = 0;
                bool switchPlaced = false;
                _running = Rebuild(_original, false, ref replaced, ref switchPlaced);
                if (!switchPlaced)
                {
                    _running.subSystemList = Append(_running.subSystemList, Custom(typeof(FreezeSwitch), Switch));
                }
                switchPlaced = false;
                _frozen = Rebuild(_original, true, ref replaced, ref switchPlaced);
                if (!switchPlaced)
                {
                    _frozen.subSystemList = Append(_frozen.subSystemList, Custom(typeof(FreezeSwitch), Switch));
                }
                // Without both places for the tool's own tick and end of frame, freezing would
                // stop the tool as well, so frames are then only slowed to the frozen capture delta.
                _canFreeze = replaced == 2;
                PlayerLoop.SetPlayerLoop(_running);
                _attached = true;
                Frozen = false;
                if (!_canFreeze)
                {
                    plugin.LogWarning("Full freeze unavailable: the player loop has no Update/LateUpdate script phases.");
                }
            }
            catch (Exception e)
            {
                plugin.LogWarning("Full freeze unavailable: " + e.Message);
            }
        }

        // Hands the player loop found at Attach back to the engine.
        public static void Release()
        {
            if (!_attached)
            {
                return;
            }
            _attached = false;
            Frozen = false;
            _clock = null;
            try
            {
                PlayerLoop.SetPlayerLoop(_original);
            }
            catch (Exception e)
            {
                Log("Could not restore the player loop: " + e.Message);
            }
        }

        // Copies the tree. The frozen copy drops the script phases and puts the tool's own systems
        // where Update and LateUpdate were; both copies get the switch at the end of PostLateUpdate.
        private static PlayerLoopSystem Rebuild(PlayerLoopSystem system, bool frozen, ref int replaced, ref bool switchPlaced)
        {
            if (system.subSystemList == null)
            {
                return system;
            }
            var list = new List<PlayerLoopSystem>(system.subSystemList.Length + 1);
            for (int i = 0; i < system.subSystemList.Length; i++)
            {
                PlayerLoopSystem sub = system.subSystemList[i];
                Type type = sub.type;
                // A loop that still holds this class's systems from an earlier Attach gets them once.
                if (type == typeof(FreezeSwitch) || type == typeof(FrozenUpdate) || type == typeof(FrozenLateUpdate))
                {
                    continue;
                }
                if (frozen)
                {
                    if (type == typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate))
                    {
                        list.Add(Custom(typeof(FrozenUpdate), RunUpdate));
                        replaced++;
                        continue;
                    }
                    if (type == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
                    {
                        list.Add(Custom(typeof(FrozenLateUpdate), RunLateUpdate));
                        replaced++;
                        continue;
                    }
                    if (type == typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)
                        || type == typeof(UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate)
                        || type == typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))
                    {
                        continue;
                    }
                }
                list.Add(Rebuild(sub, frozen, ref replaced, ref switchPlaced));
            }
            if (system.type == typeof(UnityEngine.PlayerLoop.PostLateUpdate))
            {
                list.Add(Custom(typeof(FreezeSwitch), Switch));
                switchPlaced = true;
            }
            system.subSystemList = list.ToArray();
            return system;
        }

        private static bool Holds(PlayerLoopSystem system, Type type)
        {
            if (system.type == type)
            {
                return true;
            }
            if (system.subSystemList != null)
            {
                for (int i = 0; i < system.subSystemList.Length; i++)
                {
                    if (Holds(system.subSystemList[i], type))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static PlayerLoopSystem Custom(Type type, PlayerLoopSystem.UpdateFunction update)
        {
            return new PlayerLoopSystem { type = type, updateDelegate = update };
        }

        private static PlayerLoopSystem[] Append(PlayerLoopSystem[] list, PlayerLoopSystem system)
        {
            var result = new PlayerLoopSystem[(list == null ? 0 : list.Length) + 1];
            if (list != null)
            {
                Array.Copy(list, result, list.Length);
            }
            result[result.Length - 1] = system;
            return result;
        }

        // End of every frame: the clock's EndFrame has decided whether the next frame advances.
        private static void Switch()
        {
            TimeController clock = _clock;
            // FreeRun lets every frame through, and FullFreezeAllowed is re-read because the engine
            // may have withdrawn it after EndFrame ran.
            bool freeze = _attached && _canFreeze && clock != null && clock.Active
                && clock.WantsFullFreeze && clock.FullFreezeAllowed && !clock.FreeRun;
            if (freeze == Frozen)
            {
                return;
            }
            Frozen = freeze;
            try
            {
                PlayerLoop.SetPlayerLoop(freeze ? _frozen : _running);
            }
            catch (Exception e)
            {
                Frozen = false;
                Log("Could not switch the player loop: " + e.Message);
            }
        }

        // The frozen frame's Update: the tool's tick only.
        private static void RunUpdate()
        {
            try
            {
                TasRuntime.RunUpdate();
            }
            catch (Exception e)
            {
                Log("Frozen tick failed: " + e);
            }
        }

        // The frozen frame's LateUpdate: the frozen camera and the tool's end of frame only.
        private static void RunLateUpdate()
        {
            Plugin plugin = _plugin;
            if (ReferenceEquals(plugin, null))
            {
                return;
            }
            try
            {
                plugin.RunFrozenLateUpdate();
            }
            catch (Exception e)
            {
                Log("Frozen end of frame failed: " + e);
            }
        }

        private static void Log(string message)
        {
            Plugin plugin = _plugin;
            if (!ReferenceEquals(plugin, null))
            {
                plugin.LogError(message);
            }
        }
    }
}
