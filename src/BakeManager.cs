/*
 * Records and replays snapshots of the game world for tick ranges of a TAS script marked as bake
 * blocks, and saves them as binary files next to the script. OnBeginFrame notes the tick about to
 * run and may jump over a whole block. OnEndFrame then hands the previous tick to Process, which
 * enters or leaves blocks and either applies the baked frame, captures the live world to verify
 * and/or record it, or only updates the status. Capture gathers player, RNG and scene objects
 * through GameBridge and Collect into scratch lists, and Record appends them to flat arrays until
 * the block is full, then writes the file. Load caches files by path and last-write time, and a
 * static run counter makes every instance reset its per-run state in SyncRun.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    /// <summary>
    /// The bake_start / bake_end blocks of a script. The first time a block plays from its start
    /// without a valid '&lt;name&gt;.ukbake' beside the script, the state after each of its ticks
    /// (player, projectiles and coins, enemies, doors, RNG) is recorded and written to that file,
    /// keyed by the block's hash. With a valid bake the block can then be replayed live, enforced
    /// (baked state written over the game after every tick), verified (live player and coins
    /// compared with the bake every tick) or skipped (jump to the last baked frame). Enforcing and
    /// skipping make the run not submittable until the next run starts from tick 0.
    /// </summary>
    public sealed class BakeManager
    {
        /// <summary>
        /// Read compares the first string of a file with this and rejects the file on a mismatch.
        /// </summary>
        const string Magic = "UKBAKE";
        /// <summary>
        /// A distance in world units. Verify reports a divergence above it, and Apply counts a
        /// correction above it: a player 0.0005 off passes, one 0.002 off does not.
        /// </summary>
        const float Tolerance = 0.001f;
        const string SkippedStatus = "[BAKED - SKIPPED TO END - NOT LEGIT]";
        /// <summary>Coin is type 0: coins come from GameBridge.CollectCoins, the others by type name.</summary>
        static readonly string[] ProjectileTypes = { "Coin", "Projectile", "Nail", "Grenade", "Cannonball" };

        /// <summary>
        /// These three entries are read on every tick, so toggling one takes effect at the next
        /// processed tick.
        /// </summary>
        public ConfigEntry<bool> EnableBakedPlayback;
        public ConfigEntry<bool> VerifyRawPlayback;
        public ConfigEntry<bool> SkipBakedBlocks;

        /// <summary>
        /// Process, Verify, Record, TrySkip and LeaveBlock set these for display; CorrectionText is
        /// set only by Apply and cleared only by SyncRun.
        /// </summary>
        public BakeBlockMode Mode { get; private set; }
        public string StatusText { get; private set; }
        public string DetailText { get; private set; }
        public string CorrectionText { get; private set; }

        /// <summary>
        /// Static, so one flag covers every instance; only BeginRun sets it back to true.
        /// </summary>
        public static bool RunIsSubmittable { get; private set; }
        public static string NotSubmittableReason { get; private set; }
        /// <summary>
        /// Bumped by BeginRun; each instance compares its own _run against it in SyncRun to notice
        /// a new run.
        /// </summary>
        static int s_run;

        /// <summary>A live object of the current block, with the key it got on first sight.</summary>
        struct Live
        {
            /// <summary>
            /// Type is an index into ProjectileTypes, so coins are 0. Key comes from KeyOf. Hits
            /// and Shot are filled only for coins.
            /// </summary>
            public Component Component;
            public int Type, Key, Hits;
            public bool Shot;
        }

        /// <summary>Ticks of the block being recorded, in the flat layout of BakeBlockData.</summary>
        sealed class Recording
        {
            /// <summary>
            /// Frame i belongs to tick StartTick + i, and its Start fields point into the flat
            /// lists below. Randoms gets one snapshot list per frame.
            /// </summary>
            public readonly List<TickBakeFrame> Frames = new List<TickBakeFrame>();
            public readonly List<BakeProjectile> Projectiles = new List<BakeProjectile>();
            public readonly List<BakeEnemy> Enemies = new List<BakeEnemy>();
            public readonly List<byte> Doors = new List<byte>();
            public readonly List<List<SystemRandomSnapshot>> Randoms = new List<List<SystemRandomSnapshot>>();
        }

        readonly Plugin _plugin;
        readonly GameBridge _bridge;
        /// <summary>
        /// Keyed by full bake path, ignoring case. _stamps holds each file's last write time when
        /// it was read, so Load can reuse the entry.
        /// </summary>
        readonly Dictionary<string, BakeBlockData> _cache = new Dictionary<string, BakeBlockData>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance id to block key. Cleared on entering a block and before a skip's Apply, so keys
        /// restart at 0.
        /// </summary>
        readonly Dictionary<int, int> _projectileKeys = new Dictionary<int, int>();
        readonly Dictionary<int, int> _enemyKeys = new Dictionary<int, int>();
        readonly List<Live> _projectiles = new List<Live>();
        readonly List<Live> _enemies = new List<Live>();
        readonly List<Component> _doors = new List<Component>();
        readonly List<GameBridge.CoinInfo> _coins = new List<GameBridge.CoinInfo>();
        /// <summary>
        /// Capture fills these for a single tick; Verify (coins) and Record read them in that same
        /// tick before the next Capture overwrites them.
        /// </summary>
        readonly List<BakeProjectile> _scratchProjectiles = new List<BakeProjectile>();
        readonly List<BakeEnemy> _scratchEnemies = new List<BakeEnemy>();
        readonly List<byte> _scratchDoors = new List<byte>();

        /// <summary>
        /// Starts at -1 and s_run starts at 1, so the first SyncRun always resets.
        /// </summary>
        int _run = -1;
        /// <summary>
        /// -1 means no tick began this frame. The time and camera angles are read before the tick
        /// runs and are stored with the previous tick's frame.
        /// </summary>
        int _beginTick = -1;
        double _beginTime;
        float _beginPitch, _beginYaw;
        /// <summary>
        /// The tick a skip jumped to; OnEndFrame does not process the tick before it.
        /// </summary>
        int _skipLanding = -1;
        /// <summary>
        /// The tick Process expects next; any other tick counts as a jump and re-enters the block.
        /// </summary>
        int _nextTick = -1;
        /// <summary>
        /// Makes TrySkip try a block start tick only once, even when the bake there is invalid.
        /// </summary>
        int _skipTried = -1;
        TasBakeBlock _block;
        string _blockPath;
        BakeBlockData _data;        // the block's bake as found on entry, valid or stale
        /// <summary>
        /// True only when _data matches the block's hash, start tick and tick count.
        /// </summary>
        bool _valid;
        /// <summary>
        /// Set when the block was entered at its StartTick. Keys handed out mid-way do not line up
        /// with the bake's keys, so coins and scene objects are then neither verified nor applied.
        /// </summary>
        bool _fromStart;
        /// <summary>
        /// Once set, verification stops for the block and the divergence status is kept on screen.
        /// </summary>
        bool _diverged;
        int _verified;
        Recording _recording;
        /// <summary>
        /// The previous tick's System.Random snapshots, handed back to CaptureSystemRandoms and
        /// stored as that frame's entry.
        /// </summary>
        List<SystemRandomSnapshot> _lastRandoms;

        static BakeManager()
        {
            // Raises s_run from 0 to 1, and the process starts with a submittable run.
            BeginRun();
        }

        public BakeManager(Plugin plugin, GameBridge bridge)
        {
            _plugin = plugin;
            _bridge = bridge;
            const string section = "7. Baking";
            ConfigFile config = plugin.ConfigFile;
            // All three entries are bound under one config section and default to off.
            EnableBakedPlayback = config.Bind(section, "Enable baked playback", false, "NOT LEGITIMATE. Inside a bake_start/bake_end block with a valid .ukbake, the baked world state is written over the game after every tick. A run that uses it cannot be submitted.");
            VerifyRawPlayback = config.Bind(section, "Verify raw playback", false, "With baked playback off, compare the live player and coin positions to the bake every tick and report the first divergence in each block.");
            SkipBakedBlocks = config.Bind(section, "Skip baked blocks", false, "When a block has a valid bake, jump straight to its last baked frame and continue live after bake_end. A run that uses it cannot be submitted.");
            Mode = BakeBlockMode.None;
            StatusText = "[NO BAKE BLOCK ACTIVE]";
            DetailText = string.Empty;
            CorrectionText = string.Empty;
        }

        /// <summary>Called when a run starts from tick 0: the run is submittable until a bake is applied or skipped.</summary>
        public static void BeginRun()
        {
            // Every instance sees the new value on its next SyncRun and drops its block, recording
            // and skip state.
            s_run++;
            RunIsSubmittable = true;
            NotSubmittableReason = string.Empty;
        }

        static void MarkNotSubmittable(string reason)
        {
            // Only the first reason is kept until the next BeginRun.
            if (!RunIsSubmittable) return;
            RunIsSubmittable = false;
            NotSubmittableReason = reason;
        }

        /// <summary>Deletes the .ukbake file of every block of the script; returns how many existed.</summary>
        public int ForceRebake(TasScript script, string scriptPath)
        {
            int removed = 0;
            // Cache entries are removed even when no file exists, so the next Load reads from
            // disk. A failed delete is logged and not counted.
            if (script == null || string.IsNullOrEmpty(scriptPath)) return 0;
            foreach (TasBakeBlock block in script.BakeBlocks)
            {
                string path = BakePath(scriptPath, block);
                _cache.Remove(path);
                _stamps.Remove(path);
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        removed++;
                    }
                }
                catch (Exception ex)
                {
                    _plugin.LogWarning("Bake: could not delete " + path + ": " + ex.Message);
                }
            }
            DetailText = removed + " .ukbake file(s) deleted";
            return removed;
        }

        /// <summary>Blocks of the script whose bake is in memory and matches the block's hash and ticks.</summary>
        public int CachedBlockCount(TasScript script)
        {
            if (script == null) return 0;
            int count = 0;
            // The cache can hold bakes of other blocks or scripts, so each block counts once when
            // any cached entry passes IsValid for it.
            foreach (TasBakeBlock block in script.BakeBlocks) count += _cache.Values.Any(data => IsValid(data, block)) ? 1 : 0;
            return count;
        }

        public void OnBeginFrame()
        {
            // Cleared first, so a frame in which nothing plays leaves OnEndFrame nothing to
            // process.
            _beginTick = -1;
            TasEngine engine = _plugin.Engine;
            if (!Playing(engine) || engine.Finished) return;
            SyncRun(engine);
            // The skip happens before the tick is read, so after a jump _beginTick holds the
            // landing tick.
            if (SkipBakedBlocks.Value && engine.Script.HasBakeBlocks) TrySkip(engine);
            _beginTick = engine.CurrentTick;
            _beginTime = engine.CurrentTime;
            _beginPitch = engine.VirtualPitch;
            _beginYaw = engine.VirtualYaw;
        }

        /// <summary>
        /// After the frame's Update. A tick's input is simulated by the fixed steps of the next
        /// ticking frame, so the world at the end of the frame that ran tick N is the result of
        /// tick N-1: that tick is recorded, enforced or verified here. The frame that ends the
        /// script runs no tick, but it is the one that simulates the last tick.
        /// </summary>
        public void OnEndFrame()
        {
            // Copied and cleared so each begin is consumed by only one end.
            int ran = _beginTick;
            _beginTick = -1;
            TasEngine engine = _plugin.Engine;
            if (!Playing(engine))
            {
                // Leaving with a reason drops an unfinished recording and suppresses the verify
                // summary.
                if (_block != null) LeaveBlock("playback stopped");
                return;
            }
            SyncRun(engine);
            // Only frames that advanced exactly one tick, or the frame that finished the script,
            // are handled. A paused frame keeps CurrentTick == ran and is ignored.
            if (ran < 0 || engine.CurrentTick != ran + 1 && !engine.Finished) return;
            // The first tick after a skip would hand back the skipped block's last tick.
            if (ran > 0 && ran != _skipLanding) Process(engine, ran - 1, _beginTime, _beginPitch, _beginYaw);
        }

        /// <summary>
        /// Works out which block the tick belongs to, enters or re-enters it as needed, then
        /// enforces, captures or only updates the status. It leaves the block after its last tick.
        /// </summary>
        void Process(TasEngine engine, int tick, double time, float pitch, float yaw)
        {
            TasBakeBlock block = BlockAt(engine.Script, tick);
            if (block == null)
            {
                if (_block != null) LeaveBlock(null);
                return;
            }
            // Example: for a block covering ticks 100 to 149, ticks 100, 101 and onward flow on.
            // If tick 120 arrives while _nextTick is 106, the recording is dropped and the block
            // is re-entered mid-way, so it is not recorded.
            if (_block == null || _block.Hash != block.Hash || _block.StartTick != block.StartTick || tick != _nextTick)
            {
                if (_block != null) LeaveBlock("the playback jumped");
                EnterBlock(engine, block, tick == block.StartTick);
            }
            _nextTick = tick + 1;
            int index = tick - block.StartTick;
            // Enforcing needs a valid bake. Verifying needs the bake data, possibly stale, with an
            // entry for this index and no divergence yet.
            bool enforce = _valid && EnableBakedPlayback.Value;
            bool verify = !enforce && VerifyRawPlayback.Value && _data != null && !_diverged && index < _data.Frames.Length;
            try
            {
                if (enforce)
                {
                    // _fromStart is passed as keyed: after a mid-way entry, only RNG and player
                    // are written.
                    Apply(_data, index, _fromStart);
                    MarkNotSubmittable("baked playback was applied in block '" + block.FileName + "'");
                    Mode = BakeBlockMode.Enforced;
                    StatusText = "[BAKED - ENFORCED - NOT LEGIT] " + block.FileName + " " + (index + 1) + "/" + block.TickCount;
                }
                else if (_recording != null || verify)
                {
                    // One capture serves both verification and recording.
                    TickBakeFrame frame = Capture(tick, time, pitch, yaw);
                    if (verify) Verify(block, frame, index);
                    if (_recording != null) Record(block, frame, index);
                }
                else if (!_diverged)
                {
                    // With nothing to do, the status still tracks progress unless a divergence
                    // message is showing.
                    Mode = _valid ? BakeBlockMode.Live : BakeBlockMode.None;
                    StatusText = (_valid ? "[BAKED - LIVE] " : "[NOT BAKED] ") + block.FileName + " " + (index + 1) + "/" + block.TickCount;
                }
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Bake: tick " + tick + " of block '" + block.FileName + "' failed: " + ex.Message);
                // A failing tick drops the recording, but the block stays entered.
                _recording = null;
            }
            // Leaving on the last tick with no reason reports a clean verify, and the next block
            // starts fresh.
            if (index >= block.TickCount - 1) LeaveBlock(null);
        }

        static bool Playing(TasEngine engine)
        {
            // A paused engine still counts as playing, so block state survives a pause.
            return engine != null && engine.Script != null && !string.IsNullOrEmpty(engine.ScriptPath)
                && (engine.Mode == EngineMode.Playing || engine.Mode == EngineMode.Paused);
        }

        void SyncRun(TasEngine engine)
        {
            // Runs once per run. It clears block, recording and skip state, and loads every
            // block's bake into the cache.
            if (_run == s_run) return;
            _run = s_run;
            _block = null;
            _recording = null;
            _nextTick = -1;
            _skipTried = -1;
            _skipLanding = -1;
            CorrectionText = string.Empty;
            Mode = BakeBlockMode.None;
            StatusText = engine.Script.HasBakeBlocks ? "[BAKE BLOCKS READY]" : "[NO BAKE BLOCK ACTIVE]";
            foreach (TasBakeBlock block in engine.Script.BakeBlocks) Load(BakePath(engine.ScriptPath, block));
        }

        static TasBakeBlock BlockAt(TasScript script, int tick)
        {
            IList<TasBakeBlock> blocks = script.BakeBlocks;
            // EndTick is exclusive; if ranges overlap, the first block in script order wins.
            for (int i = 0; i < blocks.Count; i++) if (tick >= blocks[i].StartTick && tick < blocks[i].EndTick) return blocks[i];
            return null;
        }

        static string BakePath(string scriptPath, TasBakeBlock block)
        {
            // The file sits in the script's directory and is named after the block's FileName with
            // the .ukbake extension.
            string dir = Path.GetDirectoryName(Path.GetFullPath(scriptPath));
            return Path.Combine(dir ?? string.Empty, block.FileName + ".ukbake");
        }

        static bool IsValid(BakeBlockData data, TasBakeBlock block)
        {
            // The Frames length check keeps out a file whose frame array is shorter or longer than
            // the block.
            return data != null && block != null && data.Hash == block.Hash && data.StartTick == block.StartTick
                && data.TickCount == block.TickCount && data.Frames.Length == block.TickCount;
        }

        void EnterBlock(TasEngine engine, TasBakeBlock block, bool fromStart)
        {
            _block = block;
            _fromStart = fromStart;
            _diverged = false;
            _verified = 0;
            // Keys are handed out again from 0 for the new block.
            _projectileKeys.Clear();
            _enemyKeys.Clear();
            _lastRandoms = null;
            _blockPath = BakePath(engine.ScriptPath, block);
            _data = Load(_blockPath);
            _valid = IsValid(_data, block);
            // A stale bake of the same block (the script changed inside it) still serves as the
            // drift reference for Verify; a new recording replaces it at bake_end.
            if (!_valid && _data != null && (_data.Name != block.FileName || _data.StartTick != block.StartTick)) _data = null;
            // A recording starts only without a valid bake and only at the block's first tick, so
            // a partial block is never written.
            _recording = !_valid && fromStart ? new Recording() : null;
            // Recording takes priority, then Live for a valid bake, otherwise None.
            Mode = _recording != null ? BakeBlockMode.Record : _valid ? BakeBlockMode.Live : BakeBlockMode.None;
            DetailText = _valid ? "block '" + block.FileName + "' has a valid bake"
                : _recording != null ? "recording block '" + block.FileName + "'"
                : "block '" + block.FileName + "' entered mid-way without a valid bake; not recorded";
        }

        /// <summary>
        /// A null dropReason means the block ended normally. Any other value logs a dropped
        /// recording and skips the verify summary.
        /// </summary>
        void LeaveBlock(string dropReason)
        {
            TasBakeBlock block = _block;
            if (block == null) return;
            if (_recording != null && dropReason != null)
            {
                DetailText = "recording of '" + block.FileName + "' dropped: " + dropReason;
                _plugin.LogWarning("Bake: " + DetailText + ".");
            }
            if (_verified > 0 && !_diverged && dropReason == null)
            {
                DetailText = "verify: block '" + block.FileName + "' matched its bake over " + _verified + " tick(s), no divergence";
                StatusText = "[VERIFY OK] " + block.FileName;
                _plugin.LogInfo("Bake " + DetailText + ".");
            }
            // Clearing _data also ends verification until the next block is entered.
            _block = null;
            _recording = null;
            _data = null;
            _lastRandoms = null;
            Mode = BakeBlockMode.None;
        }

        void TrySkip(TasEngine engine)
        {
            int tick = engine.CurrentTick;
            // While paused, a skip waits for the clock to have pending steps, so it happens only
            // when stepping.
            if (engine.Finished || tick == _skipTried || (engine.Mode != EngineMode.Playing && _plugin.Clock.PendingSteps == 0)) return;
            TasBakeBlock block = null;
            // If several blocks start on this tick, the last one in the list is used.
            foreach (TasBakeBlock candidate in engine.Script.BakeBlocks) if (candidate.StartTick == tick) block = candidate;
            if (block == null) return;
            // Marked before the validity check, so an invalid bake is not reloaded every frame at
            // the same tick.
            _skipTried = tick;
            BakeBlockData data = Load(BakePath(engine.ScriptPath, block));
            if (!IsValid(data, block)) return;
            TickBakeFrame last = data.Frames[data.Frames.Length - 1];
            // Jumps to the tick after the last baked frame, carrying that frame's time and camera
            // angles.
            if (!engine.BakeJumpTo(last.Tick + 1, last.Time, last.Pitch, last.Yaw))
            {
                // The run stays live from this tick, so tick 0 keeps its own reseed.
                engine.RearmFirstTickReseed();
                return;
            }
            // Keys are handed out fresh from the objects now in the scene, in instance-id order,
            // before the last frame is written over them.
            _projectileKeys.Clear();
            _enemyKeys.Clear();
            try
            {
                Apply(data, data.Frames.Length - 1, true);
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Bake: applying the last frame of '" + block.FileName + "' failed: " + ex.Message);
            }
            // OnEndFrame skips the landing frame, which would otherwise process the block's last
            // tick.
            _skipLanding = last.Tick + 1;
            MarkNotSubmittable("baked block '" + block.FileName + "' was skipped");
            // No block is entered, so the tick after the skip is processed outside any block.
            _block = null;
            _recording = null;
            Mode = BakeBlockMode.None;
            StatusText = SkippedStatus;
            DetailText = "skipped block '" + block.FileName + "' to tick " + (last.Tick + 1);
            _plugin.LogWarning("Bake: " + DetailText + " (run not submittable).");
        }

        /// <summary>Lists the live projectiles (coins first), enemies and doors, each in instance-id order, with block keys.</summary>
        void Collect()
        {
            _projectiles.Clear();
            _enemies.Clear();
            _doors.Clear();
            // Coins come first with their shot and ricochet state. Then each other type follows,
            // sorted by instance id, all sharing one key dictionary.
            _bridge.CollectCoins(_coins);
            _coins.Sort((a, b) => a.Component.GetInstanceID().CompareTo(b.Component.GetInstanceID()));
            foreach (GameBridge.CoinInfo coin in _coins)
            {
                // Example: two coins seen first get keys 0 and 1, and a projectile seen later gets
                // key 2.
                _projectiles.Add(new Live { Component = coin.Component, Type = 0, Key = KeyOf(_projectileKeys, coin.Component), Shot = coin.Shot, Hits = coin.Ricochets });
            }
            // Starts at 1 because index 0 is the coin slot filled above.
            for (int t = 1; t < ProjectileTypes.Length; t++)
            {
                foreach (Component c in Find(ProjectileTypes[t], false))
                {
                    _projectiles.Add(new Live { Component = c, Type = t, Key = KeyOf(_projectileKeys, c) });
                }
            }
            foreach (Component c in Find("EnemyIdentifier", true))
            {
                _enemies.Add(new Live { Component = c, Key = KeyOf(_enemyKeys, c) });
            }
            // Doors get no keys; Capture and Apply match them by their place in the
            // instance-id-sorted list.
            _doors.AddRange(Find("Door", true));
        }

        List<Component> Find(string typeName, bool includeInactive)
        {
            var list = new List<Component>();
            // A type the bridge cannot resolve yields an empty list.
            Type type = _bridge.FindType(typeName);
            if (type == null) return list;
            foreach (Object found in Object.FindObjectsOfType(type, includeInactive))
            {
                Component c = found as Component;
                // Keeps only components whose GameObject belongs to a valid scene.
                if (c != null && c.gameObject.scene.IsValid()) list.Add(c);
            }
            // Sorting by instance id gives the same order for the same set of objects.
            list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list;
        }

        /// <summary>Keys are handed out in order of first sight within the block, so a replay of the same inputs gives the same keys.</summary>
        static int KeyOf(Dictionary<int, int> keys, Component c)
        {
            int id = c.GetInstanceID();
            int key;
            if (!keys.TryGetValue(id, out key))
            {
                // Keys are dense: the n-th new object gets n. Entries are never removed within a
                // block, so a destroyed object's key is not reused.
                key = keys.Count;
                keys.Add(id, key);
            }
            return key;
        }

        /// <summary>The world after the tick that just ran; its projectiles, enemies and doors go to the scratch lists.</summary>
        TickBakeFrame Capture(int tick, double time, float pitch, float yaw)
        {
            var f = new TickBakeFrame { Tick = tick, Time = time, Pitch = pitch, Yaw = yaw };
            RngController rng = _plugin.Rng;
            // Unity's RNG state goes into the frame's four int fields through ReadRng.
            ReadRng(rng.CaptureUnityState(), ref f);
            f.HasSystemSeedStream = true;
            f.SystemSeedStream = rng.SystemSeedStream;
            // Only player presence is recorded. If another getter fails, its field keeps its
            // default value.
            f.HasPlayer = _bridge.TryGetPlayerPosition(out f.PlayerPosition);
            _bridge.TryGetPlayerVelocity(out f.PlayerVelocity);
            _bridge.TryGetHealth(out f.Health, out f.HardDamage);
            _bridge.TryGetStamina(out f.Stamina);
            bool grounded, sliding, dashing, jumping;
            if (_bridge.TryGetMovementState(out grounded, out sliding, out dashing, out jumping))
            {
                // A bitmask of the four movement states. It stays 0 when the state cannot be read.
                f.MoveFlags = (byte)((grounded ? TickBakeFrame.MoveGrounded : 0) | (sliding ? TickBakeFrame.MoveSliding : 0)
                    | (dashing ? TickBakeFrame.MoveDashing : 0) | (jumping ? TickBakeFrame.MoveJumping : 0));
            }
            f.WeaponSlot = _bridge.GunSlot;
            f.WeaponVariation = _bridge.GunVariation;

            // Collect runs again for every capture, so new objects get keys as they appear.
            Collect();
            _scratchProjectiles.Clear();
            _scratchEnemies.Clear();
            _scratchDoors.Clear();
            foreach (Live p in _projectiles)
            {
                Transform t = p.Component.transform;
                Rigidbody rb = p.Component.GetComponent<Rigidbody>();
                _scratchProjectiles.Add(new BakeProjectile { Key = p.Key, Type = p.Type, Position = t.position, Rotation = t.rotation, Hits = p.Hits,
                    Velocity = rb != null ? rb.velocity : Vector3.zero, AngularVelocity = rb != null ? rb.angularVelocity : Vector3.zero,
                    Flags = p.Shot ? BakeProjectile.FlagShot : (byte)0 });
            }
            foreach (Live e in _enemies)
            {
                Transform t = e.Component.transform;
                Rigidbody rb = e.Component.GetComponent<Rigidbody>();
                // Dead state and health are read by member name, defaulting to false and 0 when
                // unavailable.
                bool dead = GameBridge.ToBool(_bridge.GetMember(e.Component, new[] { "dead" }), false);
                _scratchEnemies.Add(new BakeEnemy { Key = e.Key, Position = t.position, Rotation = t.rotation,
                    Velocity = rb != null ? rb.velocity : Vector3.zero, Flags = dead ? BakeEnemy.FlagDead : (byte)0,
                    Health = GameBridge.ToFloat(_bridge.GetMember(e.Component, new[] { "health" }), 0f) });
            }
            foreach (Component door in _doors)
            {
                bool open = GameBridge.ToBool(_bridge.GetMember(door, new[] { "open" }), false);
                bool locked = GameBridge.ToBool(_bridge.GetMember(door, new[] { "locked" }), false);
                // Bit 1 means open and bit 2 means locked; Apply reads the same bits back.
                _scratchDoors.Add((byte)((open ? 1 : 0) | (locked ? 2 : 0)));
            }
            // Only counts are set here. Record sets the Start offsets when it appends to the flat
            // lists.
            f.ProjectileCount = _scratchProjectiles.Count;
            f.EnemyCount = _scratchEnemies.Count;
            f.DoorCount = _scratchDoors.Count;
            return f;
        }

        void Record(TasBakeBlock block, TickBakeFrame f, int index)
        {
            Recording rec = _recording;
            // Frames must arrive in order. Example: with 5 frames recorded, only index 5 is
            // accepted, and any other index drops the recording.
            if (index != rec.Frames.Count)
            {
                LeaveBlock("a tick was missed");
                return;
            }
            // Each Start is the current length of its flat list, so the frame's slice is exactly
            // what is appended next.
            f.ProjectileStart = rec.Projectiles.Count;
            f.EnemyStart = rec.Enemies.Count;
            f.DoorStart = rec.Doors.Count;
            rec.Projectiles.AddRange(_scratchProjectiles);
            rec.Enemies.AddRange(_scratchEnemies);
            rec.Doors.AddRange(_scratchDoors);
            // The previous snapshot is passed in, and the result is stored as this frame's entry.
            _lastRandoms = _plugin.Rng.CaptureSystemRandoms(_lastRandoms);
            rec.Randoms.Add(_lastRandoms);
            rec.Frames.Add(f);
            // While a stale bake is being verified, the verify status wins over the recording
            // status.
            if (Mode != BakeBlockMode.Verify)
            {
                Mode = BakeBlockMode.Record;
                StatusText = "[RECORDING BAKE] " + block.FileName + " " + rec.Frames.Count + "/" + block.TickCount;
            }
            // The file is written only when the last tick of the block has been recorded.
            if (rec.Frames.Count < block.TickCount) return;
            var data = new BakeBlockData
            {
                Path = _blockPath, Name = block.FileName, Hash = block.Hash, StartTick = block.StartTick, TickCount = block.TickCount,
                Frames = rec.Frames.ToArray(), Projectiles = rec.Projectiles.ToArray(), Enemies = rec.Enemies.ToArray(),
                DoorFlags = rec.Doors.ToArray(), SystemRandoms = rec.Randoms.ToArray(), Decoded = true,
            };
            // Cleared before writing, so a failed write is not retried in this block.
            _recording = null;
            try
            {
                Write(data);
                _cache[data.Path] = data;
                // The stamp is read after writing, so the next Load reuses this entry without
                // reading the file.
                _stamps[data.Path] = File.GetLastWriteTimeUtc(data.Path);
                DetailText = "baked '" + block.FileName + "' (" + block.TickCount + " ticks) to " + data.Path;
                _plugin.LogInfo("Bake: " + DetailText + ".");
            }
            catch (Exception ex)
            {
                DetailText = "could not write " + data.Path + ": " + ex.Message;
                _plugin.LogWarning("Bake: " + DetailText);
            }
        }

        /// <summary>Compares the live player and coins with the bake; the first divergence of a block is reported once.</summary>
        void Verify(TasBakeBlock block, TickBakeFrame live, int index)
        {
            TickBakeFrame baked = _data.Frames[index];
            string what = null;
            float off = 0f;
            // Checks run in order and stop at the first mismatch: presence, position, velocity,
            // then coins.
            if (live.HasPlayer != baked.HasPlayer) what = "player presence";
            else if ((off = Vector3.Distance(live.PlayerPosition, baked.PlayerPosition)) > Tolerance)
            {
                what = "player position";
            }
            else if ((off = Vector3.Distance(live.PlayerVelocity, baked.PlayerVelocity)) > Tolerance)
            {
                what = "player velocity";
            }
            else if (_fromStart)
            {
                int liveCoins = 0, bakedCoins = 0;
                foreach (BakeProjectile p in _scratchProjectiles)
                {
                    if (p.Type != 0) continue;
                    liveCoins++;
                    // A live coin with no baked coin of the same key counts as infinitely far off.
                    int match = FindProjectile(_data, baked, p.Key, 0);
                    off = match < 0 ? float.PositiveInfinity : Vector3.Distance(p.Position, _data.Projectiles[match].Position);
                    if (off > Tolerance)
                    {
                        what = "coin " + p.Key + " position";
                        break;
                    }
                }
                for (int i = 0; i < baked.ProjectileCount; i++)
                {
                    bakedCoins += _data.Projectiles[baked.ProjectileStart + i].Type == 0 ? 1 : 0;
                }
                // A count mismatch is reported only when every live coin matched. Example: live
                // keys 0 and 1 match, the bake also has key 2, so the report is "coin count (2
                // live, 3 baked)" off by 1.
                if (what == null && liveCoins != bakedCoins)
                {
                    what = "coin count (" + liveCoins + " live, " + bakedCoins + " baked)";
                    off = Math.Abs(liveCoins - bakedCoins);
                }
            }
            if (what == null)
            {
                _verified++;
                Mode = BakeBlockMode.Verify;
                StatusText = "[VERIFY] " + block.FileName + " " + (index + 1) + "/" + block.TickCount + " matches";
                return;
            }
            // Only the first divergence is reported, because _diverged turns verification off for
            // the rest of the block.
            _diverged = true;
            Mode = BakeBlockMode.Verify;
            DetailText = "block '" + block.FileName + "' diverged from its bake at tick " + live.Tick + ": " + what + " off by "
                + off.ToString("0.####", CultureInfo.InvariantCulture) + (_valid ? string.Empty : " (stale bake: the block's script changed)");
            StatusText = "[VERIFY] DIVERGED at tick " + live.Tick + " in " + block.FileName;
            // Toast writes the log line too.
            _plugin.Toast("Bake verify: " + DetailText + ".", true);
        }

        static int FindProjectile(BakeBlockData data, TickBakeFrame frame, int key, int type)
        {
            // Searches only the frame's own slice of the flat projectile array.
            for (int i = frame.ProjectileStart; i < frame.ProjectileStart + frame.ProjectileCount; i++)
            {
                if (data.Projectiles[i].Key == key && data.Projectiles[i].Type == type) return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes a baked frame over the game: RNG and player always; projectiles, enemies and doors
        /// only when keyed is set (the block's keys were handed out from its first tick).
        /// </summary>
        void Apply(BakeBlockData data, int index, bool keyed)
        {
            TickBakeFrame f = data.Frames[index];
            RngController rng = _plugin.Rng;
            // Restores Unity's RNG from the frame's four ints, then the seed stream and the
            // System.Random snapshots when present.
            rng.RestoreUnityState(WriteRng(f));
            if (f.HasSystemSeedStream) rng.SystemSeedStream = f.SystemSeedStream;
            // Skipped when the bake holds no snapshot list for this index.
            if (data.SystemRandoms != null && index < data.SystemRandoms.Length) rng.RestoreSystemRandoms(data.SystemRandoms[index]);
            float moved = 0f;
            Transform player = _bridge.PlayerTransform;
            if (f.HasPlayer && player != null)
            {
                // The distance is measured before the overwrite and shown in CorrectionText.
                moved = Vector3.Distance(player.position, f.PlayerPosition);
                player.position = f.PlayerPosition;
                Rigidbody body = _bridge.PlayerRigidbody;
                // Both the transform and the rigidbody get the position.
                if (body != null) body.position = f.PlayerPosition;
                _bridge.SetPlayerVelocity(f.PlayerVelocity);
                _bridge.SetCameraAngles(f.Pitch, f.Yaw);
                object movement = _bridge.NewMovement;
                // Several candidate member names are passed for each stat.
                _bridge.SetMember(movement, new[] { "hp", "health", "currentHealth", "hitPoints" }, f.Health);
                _bridge.SetMember(movement, new[] { "antiHp", "antiHP", "hardDamage", "antiHealth" }, f.HardDamage);
                _bridge.SetMember(movement, new[] { "boostCharge", "stamina" }, f.Stamina);
            }
            int corrected = 0;
            // Without keys, the lists are emptied, so the loops below do nothing.
            if (keyed) Collect();
            else
            {
                _projectiles.Clear();
                _enemies.Clear();
                _doors.Clear();
            }
            foreach (Live p in _projectiles)
            {
                // Live objects with no baked record of the same key and type are left untouched.
                int i = FindProjectile(data, f, p.Key, p.Type);
                if (i < 0) continue;
                BakeProjectile b = data.Projectiles[i];
                corrected += Vector3.Distance(p.Component.transform.position, b.Position) > Tolerance ? 1 : 0;
                Place(p.Component, b.Position, b.Rotation, b.Velocity, b.AngularVelocity);
            }
            foreach (Live e in _enemies)
            {
                // An enemy is matched by key within the frame's slice; the first match is applied.
                for (int i = f.EnemyStart; i < f.EnemyStart + f.EnemyCount; i++)
                {
                    BakeEnemy b = data.Enemies[i];
                    if (b.Key != e.Key) continue;
                    corrected += Vector3.Distance(e.Component.transform.position, b.Position) > Tolerance ? 1 : 0;
                    Place(e.Component, b.Position, b.Rotation, b.Velocity, Vector3.zero);
                    _bridge.SetMember(e.Component, new[] { "health" }, b.Health);
                    _bridge.SetMember(e.Component, new[] { "dead" }, (b.Flags & BakeEnemy.FlagDead) != 0);
                    break;
                }
            }
            // Doors are paired by index, up to the smaller of the live and baked counts.
            for (int i = 0; i < _doors.Count && i < f.DoorCount; i++)
            {
                byte flags = data.DoorFlags[f.DoorStart + i];
                _bridge.SetMember(_doors[i], new[] { "open" }, (flags & 1) != 0);
                _bridge.SetMember(_doors[i], new[] { "locked" }, (flags & 2) != 0);
            }
            // CorrectionText changes only when something actually moved, so it keeps the most
            // recent real correction.
            if (moved > Tolerance || corrected > 0)
            {
                CorrectionText = "last correction: tick " + f.Tick + ", player moved " + moved.ToString("0.####", CultureInfo.InvariantCulture)
                    + " u, " + corrected + " projectile/enemy position(s) reset";
            }
        }

        static void Place(Component c, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angular)
        {
            c.transform.position = position;
            c.transform.rotation = rotation;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            // Velocities are written only to non-kinematic bodies.
            if (rb != null && !rb.isKinematic)
            {
                rb.velocity = velocity;
                rb.angularVelocity = angular;
            }
        }

        /// <summary>Random.State as the four ints of the frame (its first 16 bytes), and back.</summary>
        static unsafe void ReadRng(UnityEngine.Random.State state, ref TickBakeFrame f)
        {
            // Copies at most 16 bytes into Rng0 and the ints that follow it. If State is smaller,
            // the remaining ints keep their values.
            fixed (int* words = &f.Rng0) Buffer.MemoryCopy(&state, words, 16, Math.Min(16, sizeof(UnityEngine.Random.State)));
        }

        static unsafe UnityEngine.Random.State WriteRng(TickBakeFrame f)
        {
            // Starts from a default state, so bytes beyond the 16 copied stay zero.
            UnityEngine.Random.State state = default(UnityEngine.Random.State);
            int size = Math.Min(16, sizeof(UnityEngine.Random.State));
            Buffer.MemoryCopy(&f.Rng0, &state, size, size);
            return state;
        }

        /// <summary>
        /// The .ukbake file: "UKBAKE", version, the three record sizes, name, block hash, start
        /// tick, tick count, then the frame, projectile, enemy and door arrays, each as a count
        /// followed by the raw records. A file whose record sizes differ is not used.
        /// </summary>
        static unsafe void Write(BakeBlockData data)
        {
            // File.Create overwrites any existing bake at the path.
            using (var writer = new BinaryWriter(File.Create(data.Path)))
            {
                writer.Write(Magic);
                writer.Write(data.Version);
                // The struct sizes are stored so Read can reject files written with a different
                // record layout.
                writer.Write(sizeof(TickBakeFrame));
                writer.Write(sizeof(BakeProjectile));
                writer.Write(sizeof(BakeEnemy));
                writer.Write(data.Name);
                writer.Write(data.Hash);
                writer.Write(data.StartTick);
                writer.Write(data.TickCount);
                WriteArray(writer, data.Frames);
                WriteArray(writer, data.Projectiles);
                WriteArray(writer, data.Enemies);
                WriteArray(writer, data.DoorFlags);
                // The total file length after writing.
                data.DataLength = (int)writer.BaseStream.Length;
            }
        }

        static unsafe BakeBlockData Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var data = new BakeBlockData { Path = path };
                // Header fields are checked in write order; any mismatch throws, and Load treats
                // the file as missing.
                if (reader.ReadString() != Magic || reader.ReadInt32() != data.Version || reader.ReadInt32() != sizeof(TickBakeFrame)
                    || reader.ReadInt32() != sizeof(BakeProjectile) || reader.ReadInt32() != sizeof(BakeEnemy))
                {
                    throw new InvalidDataException("not a .ukbake file of this version");
                }
                data.Name = reader.ReadString();
                data.Hash = reader.ReadString();
                data.StartTick = reader.ReadInt32();
                data.TickCount = reader.ReadInt32();
                data.Frames = ReadArray<TickBakeFrame>(reader);
                data.Projectiles = ReadArray<BakeProjectile>(reader);
                data.Enemies = ReadArray<BakeEnemy>(reader);
                data.DoorFlags = ReadArray<byte>(reader);
                data.DataLength = (int)reader.BaseStream.Length;
                data.Decoded = true;
                // Checks that every frame's slices lie inside the arrays, so Apply and Verify can
                // index them without further checks.
                foreach (TickBakeFrame f in data.Frames)
                {
                    if (f.ProjectileStart + f.ProjectileCount > data.Projectiles.Length || f.EnemyStart + f.EnemyCount > data.Enemies.Length
                        || f.DoorStart + f.DoorCount > data.DoorFlags.Length)
                    {
                        throw new InvalidDataException("frame ranges out of bounds");
                    }
                }
                return data;
            }
        }

        static unsafe void WriteArray<T>(BinaryWriter writer, T[] items) where T : unmanaged
        {
            // The records are stored as their raw in-memory bytes, written after an int count.
            var bytes = new byte[items.Length * sizeof(T)];
            fixed (T* source = items)
            fixed (byte* target = bytes)
            {
                Buffer.MemoryCopy(source, target, bytes.Length, bytes.Length);
            }
            writer.Write(items.Length);
            writer.Write(bytes);
        }

        static unsafe T[] ReadArray<T>(BinaryReader reader) where T : unmanaged
        {
            int count = reader.ReadInt32();
            // Rejects a negative count or one needing more bytes than remain. The long product
            // avoids int overflow; for example, 1000 records of 40 bytes need 40000 bytes left.
            if (count < 0 || (long)count * sizeof(T) > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("truncated array");
            }
            byte[] bytes = reader.ReadBytes(count * sizeof(T));
            var items = new T[count];
            fixed (T* target = items)
            fixed (byte* source = bytes)
            {
                Buffer.MemoryCopy(source, target, bytes.Length, bytes.Length);
            }
            return items;
        }

        /// <summary>The bake at path from memory, or from disk when the file is new or changed; null when missing or unreadable.</summary>
        BakeBlockData Load(string path)
        {
            try
            {
                // A missing file also drops any cached copy, so a deleted bake is not used from
                // memory.
                if (!File.Exists(path))
                {
                    _cache.Remove(path);
                    _stamps.Remove(path);
                    return null;
                }
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                BakeBlockData data;
                DateTime known;
                // Reused only when the file's last write time equals the stamp taken when it was
                // cached.
                if (_cache.TryGetValue(path, out data) && _stamps.TryGetValue(path, out known) && known == stamp) return data;
                data = Read(path);
                _cache[path] = data;
                _stamps[path] = stamp;
                return data;
            }
            catch (Exception ex)
            {
                // An unreadable file is removed from the cache and null is returned, so a block
                // entered at its start is recorded again.
                _cache.Remove(path);
                _stamps.Remove(path);
                _plugin.LogWarning("Bake: " + path + " is not usable (" + ex.Message + "); the block will be baked again.");
                return null;
            }
        }
    }
}
