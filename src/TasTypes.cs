/*
 * Declares the shared types of a TAS input script: flag sets for automatic helpers and held
 * buttons, enums for camera mode, difficulty, frame-line kind, starting fist, start type, clock
 * and trajectory visibility, and structs for coin path points and recorded trajectory nodes.
 */
using System;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// Bit 0 is not assigned, so the lowest helper flag, AutoJump, is 2, and AutoJump with AutoDash
    /// is 10.
    /// </summary>
    [Flags]
    public enum TasAutofuncs : uint
    {
        None = 0,
        AutoJump = 1u << 1,
        AutoSlide = 1u << 2,
        AutoDash = 1u << 3,
        CoinAim = 1u << 4,
        GroundSlam = 1u << 5,
        WhipAssist = 1u << 6,
        CoinThrow = 1u << 7,
        Deadcoin = 1u << 8
    }

    /// <summary>
    /// Backed by ulong because the buttons run up to bit 37, past the 32 bits a uint holds; a
    /// combined mask such as Forward | Jump is 0x11.
    /// </summary>
    [Flags]
    public enum TasButtons : ulong
    {
        None = 0,
        Forward = 1UL << 0,
        Back = 1UL << 1,
        Left = 1UL << 2,
        Right = 1UL << 3,
        Jump = 1UL << 4,
        Slide = 1UL << 5,
        Dash = 1UL << 6,
        Fire1 = 1UL << 7,
        Fire2 = 1UL << 8,
        Punch = 1UL << 9,
        Whiplash = 1UL << 10,
        Slot1 = 1UL << 11,
        Slot2 = 1UL << 12,
        Slot3 = 1UL << 13,
        Slot4 = 1UL << 14,
        Slot5 = 1UL << 15,
        Slot6 = 1UL << 16,
        MenuUp = 1UL << 17,
        MenuDown = 1UL << 18,
        MenuLeft = 1UL << 19,
        MenuRight = 1UL << 20,
        MenuConfirm = 1UL << 21,
        MenuCancel = 1UL << 22,
        MenuPause = 1UL << 23,
        FistChange = 1UL << 24,
        FistFeedbacker = 1UL << 25,
        FistKnuckleblaster = 1UL << 26,
        WeaponNext = 1UL << 27,
        WeaponPrev = 1UL << 28,
        WeaponLast = 1UL << 29,
        VariationNext = 1UL << 30,
        VariationPrev = 1UL << 31,
        Variant1 = 1UL << 32,
        Variant2 = 1UL << 33,
        Variant3 = 1UL << 34,
        Stats = 1UL << 35,
        ShotgunSwap1 = 1UL << 36,
        ShotgunSwap2 = 1UL << 37
    }

    public enum TasCameraMode { FirstPerson, ThirdPerson, Freecam }

    /// <summary>
    /// Unchanged is -1 so it sits outside the 0 to 4 range of real difficulties.
    /// </summary>
    public enum TasDifficulty
    {
        Unchanged = -1,
        Harmless = 0,
        Lenient = 1,
        Standard = 2,
        Violent = 3,
        Brutal = 4
    }

    public enum TasFrameKind
    {
        Framebulk, Save, Seed, ChangeYaw, ChangePitch, TargetYaw, Checkpoint, FastForwardEnd,
        NoRefreshBreak, LookAt, BakeStart, BakeEnd, RecordVideoStart, RecordVideoStop
    }

    /// <summary>
    /// Unchanged is -1, kept apart from the two real fist values 0 and 1.
    /// </summary>
    public enum TasStartFist
    {
        Unchanged = -1,
        Feedbacker = 0,
        Knuckleblaster = 1
    }

    public enum TasStartType { None, RestartMission, LoadLevel, LoadState, MainMenu }

    /// <summary>
    /// Declared with a byte backing type, so each value takes one byte where it is stored.
    /// </summary>
    public enum TimeClock : byte { Scaled, Unscaled, Input }

    public enum TrajectoryVisibility { Always, FreecamOnly, Hidden }

    public struct CoinPathPoint
    {
        public int Tick;
        public Vector3 Position;
    }

    public struct TrajectoryNode
    {
        public int Tick;
        public double Time;
        public Vector3 Position, Velocity;
        public float Speed, Pitch, Yaw;
        public bool Grounded, Sliding, Dashing, Slamming;
        public bool SlamNowKnown, SlamReady, SlamKnown;
        public bool TouchingWall, WallKnown;
        public float Stamina, Health, HardDamage;
        public TasButtons Held;
        public int WeaponSlot;
        public float TimeScale;
        public Vector3 HitboxCenter, HitboxSize;
        public bool HasHitbox;
    }
}
