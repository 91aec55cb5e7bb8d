using System;
using System.Collections.Generic;
using System.IO;

namespace UltrakillTAS
{
    /// <summary>
    /// A plain mutable container with no behaviour of its own. Every array field except
    /// SystemRandoms starts as an empty array, so Length reads as zero rather than throwing before
    /// the fields are filled.
    /// </summary>
    public sealed class BakeBlockData
    {
        public string Path = string.Empty;
        public string Name = string.Empty;
        public string Hash = string.Empty;
        public int Version = 2;
        public int StartTick;
        public int TickCount;
        public int[] Offsets = new int[0];
        public byte[] Data = new byte[0];
        public TickBakeFrame[] Frames = new TickBakeFrame[0];
        /// <summary>
        /// Unlike the other arrays, this field starts null, so any reader must check it for null
        /// first.
        /// </summary>
        public List<SystemRandomSnapshot>[] SystemRandoms;
        public float[] Charges = new float[0];
        public BakeProjectile[] Projectiles = new BakeProjectile[0];
        public BakeEnemy[] Enemies = new BakeEnemy[0];
        public byte[] DoorFlags = new byte[0];
        public byte[] RoomBits = new byte[0];
        public int DataLength;
        public bool Decoded;
    }
}
