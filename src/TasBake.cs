/*
 * Declares the record layouts for a per-tick bake. TickBakeFrame holds the clock, random state and
 * player state for one tick, plus start and count pairs that mark ranges of related charge,
 * projectile, enemy, door and room records. BakeProjectile and BakeEnemy carry per-object physics
 * and bit flags, and BakeBlockMode and TickLocation name a bake mode and a position inside a line
 * of input.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.AI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    public struct TickBakeFrame
    {
        /// <summary>
        /// Each move flag is a single bit so several can be set at once in MoveFlags; grounded and
        /// dashing together is 0x09.
        /// </summary>
        public const byte MoveGrounded = 0x01, MoveSliding = 0x02, MoveJumping = 0x04, MoveDashing = 0x08;

        public int Tick;
        public double Time;
        public int Rng0, Rng1, Rng2, Rng3;
        public bool HasSystemSeedStream;
        public int SystemSeedStream;
        public bool HasPlayer;
        public UnityEngine.Vector3 PlayerPosition, PlayerVelocity;
        public float Pitch, Yaw, Health, HardDamage, Stamina;
        public byte MoveFlags;
        public int WeaponSlot, WeaponVariation;
        public int ChargeStart, ChargeCount;
        public int ProjectileStart, ProjectileCount, ProjectileChangeMask;
        public int EnemyStart, EnemyCount;
        public int DoorStart, DoorCount;
        public int RoomStart, RoomCount;
    }

    public struct BakeProjectile
    {
        public const byte FlagShot = 0x01, FlagSplittable = 0x02;

        public int Key, Type;
        public UnityEngine.Vector3 Position, Velocity, AngularVelocity;
        public UnityEngine.Quaternion Rotation;
        public float Timer;
        public int Hits;
        public byte Flags;
    }

    public struct BakeEnemy
    {
        /// <summary>
        /// These bits combine in Flags, so a dead enemy that has an agent stores 0x03.
        /// </summary>
        public const byte FlagDead = 0x01, FlagAgent = 0x02, FlagAnimator = 0x04;

        public int Key, Type;
        public UnityEngine.Vector3 Position, Velocity, NavDestination, NavVelocity;
        public UnityEngine.Quaternion Rotation;
        public float Health, NormalizedTime;
        public byte Flags;
        public int StateHash;
    }

    public enum BakeBlockMode { None, Record, Live, Enforced, Verify }

    public struct TickLocation
    {
        public int LineIndex, TickWithinLine;
        public int AbsoluteTick;
        public double Time;
        public bool Valid;
    }
}
