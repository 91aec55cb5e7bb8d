using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// One captured world state, as SaveStateManager.Capture builds it and Restore applies it.
    /// Every collection starts empty, never null, so a partial capture still restores what it has.
    /// </summary>
    public sealed class Savestate
    {
        public string Label = string.Empty;
        public string SceneName = string.Empty;
        public DateTime CreatedUtc;
        // Clocks at capture; Restore rebases the saved timers by the difference to now.
        public float GameTime;
        public float UnscaledTime;
        public double InputTime;
        public double ScriptTime;
        public double CaptureMilliseconds;
        public int Tick;
        /// <summary>
        /// A light capture comes from the rolling history, which skips collection and plain-object
        /// fields.
        /// </summary>
        public bool Light;
        public bool CapturedSequences;
        public bool HasUnityRandomState;
        public UnityEngine.Random.State UnityRandomState;
        public List<SystemRandomSnapshot> SystemRandoms = new List<SystemRandomSnapshot>();
        public int SystemSeedStream;
        public EntityRegistry.EntityIdSnapshot EntityIds;

        public List<string> Warnings = new List<string>();
        public List<string> LoadedScenes = new List<string>();

        public PlayerState Player;
        public List<ComponentSnapshot> PlayerParts = new List<ComponentSnapshot>();
        public List<ComponentSnapshot> ExtraComponents = new List<ComponentSnapshot>();
        public List<ComponentSnapshot> HudParts = new List<ComponentSnapshot>();
        public List<EnemyState> Enemies = new List<EnemyState>();
        public List<GameObject> EnemyRoots = new List<GameObject>();
        public List<LevelElementState> LevelElements = new List<LevelElementState>();
        public List<AnimatorState> LevelAnimators = new List<AnimatorState>();
        public List<FieldState> StaticFields = new List<FieldState>();
        public List<DoorState> Doors = new List<DoorState>();
        public List<ProjectileState> Projectiles = new List<ProjectileState>();
        public HashSet<int> ProjectileIds = new HashSet<int>();
        public List<GameObject> ProjectileRoots = new List<GameObject>();
        public List<AuxiliaryState> Systems = new List<AuxiliaryState>();
        public List<RebuildState> Rebuilds = new List<RebuildState>();
        // One entry per tracked sequence component, so an object may appear more than once.
        public List<GameObject> SequenceObjects = new List<GameObject>();
        /// <summary>
        /// Module areas by name ("Timing", "Weapons" and so on); see SaveStateManager.GetExt and SetExt.
        /// </summary>
        public Dictionary<string, object> Ext = new Dictionary<string, object>();

        /// <summary>
        /// Objects the state holds: the player, its parts, loose scripts, HUD parts, enemies, map
        /// scripts and animators, doors, projectiles and player systems. Static fields are counted
        /// apart.
        /// </summary>
        public int ObjectCount
        {
            get
            {
                return (Player != null && Player.HasPlayer ? 1 : 0) + PlayerParts.Count + ExtraComponents.Count
                    + HudParts.Count + Enemies.Count + LevelElements.Count + LevelAnimators.Count + Doors.Count
                    + Projectiles.Count + Systems.Count;
            }
        }

        /// <summary>
        /// Entries across the module areas: a list area counts its elements, any other area counts
        /// as one item.
        /// </summary>
        public int ExtItemCount
        {
            get
            {
                int count = 0;
                foreach (object area in Ext.Values)
                {
                    ICollection collection = area as ICollection;
                    count += collection != null ? collection.Count : area != null ? 1 : 0;
                }
                return count;
            }
        }
    }
}
