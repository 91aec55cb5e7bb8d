/*
 * Runs optimizer experiments against the live game. ActivateCandidate builds a new script from
 * cloned original lines, with the listing lines between the segment's first and end line replaced
 * by the candidate segment, and hands it to the engine without moving the playback position.
 * RestoreMaster puts the game back at the segment start before each attempt; outside FullReplay it
 * needs the savestate and engine cursor that CaptureMaster stored. CaptureMaster also installs
 * AimLock as the engine's aim callback. The first ActivateCandidate call marks a baseline pass
 * that records projectile targets, and later passes steer shots toward them. Finish detaches the
 * callback and reinstalls the original script.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    /// <summary>
    /// The real-game implementation of the optimizer's experiment host. Each candidate segment is spliced
    /// into a copy of the script and run by the engine; every attempt starts either from a master
    /// savestate or, with FullReplay, from a replay of the script up to the segment start.
    /// </summary>
    public sealed class EngineOptimizerHost : IOptimizerHost
    {
        private readonly TasEngine _engine;
        private readonly SaveStateManager _states;
        private readonly GameBridge _bridge;
        private readonly TasScript _original;
        private readonly string _path;
        private readonly int _startTick;
        private readonly int _endTick;
        private readonly Action<string> _log;

        /// <summary>
        /// Null until CaptureMaster succeeds outside FullReplay; RestoreMaster fails while it is
        /// null.
        /// </summary>
        private Savestate _master;
        // Exact boundaries of the optimized listing span, valid only when both lines are framebulks.
        private readonly int _segmentFirstLine;
        private readonly int _segmentEndLine;
        private readonly bool _segmentValid;

        /// <summary>
        /// Counts every ActivateCandidate call, including rejected ones, so only the very first
        /// call is the baseline pass.
        /// </summary>
        private int _attempts;
        private bool _recordingBaseline;
        /// <summary>
        /// Engine cursor captured with the master; RestoreMaster re-applies it after each savestate
        /// restore so engine bookkeeping matches the restored game.
        /// </summary>
        private TasEngine.OptimCursor _cursor;
        private TasScript _candidateScript;
        /// <summary>
        /// Keeps the tick-count mismatch message to one log entry for the lifetime of this host.
        /// </summary>
        private bool _warnedTickCount;
        // Candidate-listing line index -> framebulk ordinal, and the lock targets the baseline pass recorded.
        private readonly Dictionary<int, int> _ordinalOfLine = new Dictionary<int, int>();
        private List<TasFrameLine> _candidateLines = new List<TasFrameLine>();
        private readonly Dictionary<int, LockedShot> _lockedShots = new Dictionary<int, LockedShot>();

        public EngineOptimizerHost(TasEngine engine, SaveStateManager states, GameBridge bridge, TasScript original,
            string path, int startTick, int endTick, Action<string> log)
        {
            _engine = engine;
            _states = states;
            _bridge = bridge;
            _original = original;
            _path = path;
            _startTick = startTick;
            _endTick = endTick;
            _log = log ?? (s => { });
            // Locate resolves a tick to the line that carries it and skips zero-tick marker lines
            // at that tick. Markers just before the first framebulk therefore stay in the kept
            // prefix, and markers just before the end line fall inside the replaced span.
            TickLocation first = original.Locate(startTick);
            TickLocation end = original.Locate(endTick);
            _segmentValid = first.Valid && end.Valid && first.TickWithinLine == 0 && end.TickWithinLine == 0 &&
                end.LineIndex > first.LineIndex;
            _segmentFirstLine = first.LineIndex;
            _segmentEndLine = end.LineIndex;
        }

        public int CurrentTick { get { return _engine.CurrentTick; } }

        public bool Headless { get; set; }

        public bool AimLockEnabled { get; set; }

        public bool FullReplay { get; set; }

        public bool CaptureMaster()
        {
            // The cursor and the callback are set before the FullReplay branch, so both restore
            // modes get them.
            _cursor = _engine.CaptureOptimizerCursor();
            _engine.OptimAimLock = AimLock;
            if (FullReplay)
                return true;
            _master = _states.CaptureOptimizerMaster(_startTick);
            if (_master == null)
            {
                _log("Optimizer: master savestate could not be captured at tick " + _startTick + ".");
                return false;
            }
            return true;
        }

        public void EnterSegment()
        {
            _engine.BeginOptimizerAttempts(Headless);
        }

        /// <summary>
        /// Engine callback for a line of the candidate listing. It yields a direction only when aim
        /// lock is on, the line is a framebulk of the segment, and that framebulk presses Fire1,
        /// Fire2 or Punch. Targets are keyed by framebulk ordinal within the segment, not by
        /// listing line, so the nth firing framebulk of any candidate aims at what the nth one
        /// locked in the baseline.
        /// </summary>
        private bool AimLock(int lineIndex, out Vector3 direction)
        {
            direction = Vector3.zero;
            int ordinal;
            if (!AimLockEnabled || !_ordinalOfLine.TryGetValue(lineIndex, out ordinal))
                return false;
            if (lineIndex < 0 || lineIndex >= _candidateLines.Count)
                return false;
            if ((_candidateLines[lineIndex].Buttons & (TasButtons.Fire1 | TasButtons.Fire2 | TasButtons.Punch)) == 0)
                return false;
            Transform camera;
            if (!_bridge.TryGetCameraTransform(out camera) || camera == null)
                return false;
            Vector3 position = camera.position;
            // During the baseline, the nearest eligible projectile is recorded for this ordinal. A
            // later call for the same ordinal overwrites the earlier record.
            if (_recordingBaseline)
            {
                string type;
                int instanceId;
                Vector3 projectilePosition;
                if (_bridge.TryFindNearestAimLockProjectile(position, out type, out instanceId, out projectilePosition))
                    _lockedShots[ordinal] = new LockedShot(type, instanceId);
                return false; // the baseline record stays untouched
            }
            LockedShot target;
            Vector3 found;
            int foundInstance;
            if (!_lockedShots.TryGetValue(ordinal, out target) ||
                !_bridge.TryFindProjectile(target.TypeName, target.InstanceId, position, out found, out foundInstance))
                return false;
            // Points from the camera to the projectile's current position, unnormalized. A squared
            // length of 1e-6 or less, that is a distance of 0.001 or less, gives no usable
            // direction.
            direction = found - position;
            return direction.sqrMagnitude > 0.000001f;
        }

        /// <summary>
        /// Identifies a baseline target by its type name and instance id, so later passes can look
        /// for the same projectile.
        /// </summary>
        private sealed class LockedShot
        {
            public readonly string TypeName;
            public readonly int InstanceId;
            public LockedShot(string typeName, int instanceId)
            {
                TypeName = typeName;
                InstanceId = instanceId;
            }
        }

        public bool RestoreMaster()
        {
            if (FullReplay)
            {
                string error;
                // FullReplay rebuilds the start state by playing the script from tick 0 up to
                // _startTick instead of loading a savestate.
                if (!_engine.ReplayForOptimizer(_startTick, out error))
                {
                    _log("Optimizer: replay from tick 0 failed: " + error);
                    return false;
                }
                // Reinstalls the active candidate when the engine no longer holds it after the
                // replay.
                if (_candidateScript != null && !ReferenceEquals(_engine.Script, _candidateScript))
                    _engine.SetScriptKeepPosition(_candidateScript, _path);
                return true;
            }
            if (_master == null)
                return false;
            SaveResult result = _states.RestoreOptimizerMaster(_master);
            // The cursor is re-applied before the result is checked, so it is restored even when
            // the savestate restore reports failure.
            _engine.RestoreOptimizerCursor(_cursor);
            if (!result.Success)
            {
                _log("Optimizer: master restore failed: " + result.Message);
                return false;
            }
            return true;
        }

        public bool ActivateCandidate(List<TasFrameLine> segment)
        {
            _attempts++;
            _recordingBaseline = _attempts == 1; // only the first pass records aim-lock targets
            if (!_segmentValid)
            {
                _log("Optimizer: segment boundaries are not on framebulk lines.");
                return false;
            }
            List<TasFrameLine> source = _original.Lines;
            var lines = new List<TasFrameLine>(source.Count + segment.Count - (_segmentEndLine - _segmentFirstLine));
            // Every line is cloned, so running a candidate never changes the original script or
            // the optimizer's segment list.
            for (int i = 0; i < _segmentFirstLine; i++)
                lines.Add(source[i].Clone());
            for (int i = 0; i < segment.Count; i++)
                lines.Add(segment[i].Clone());
            for (int i = _segmentEndLine; i < source.Count; i++)
                lines.Add(source[i].Clone());
            var script = new TasScript();
            // Properties is shared by reference with the original, not copied.
            script.Properties = _original.Properties;
            script.SourceName = _original.SourceName;
            script.Lines = lines;
            // A candidate must keep the original total length; one that adds or drops ticks is
            // rejected.
            int delta = script.TotalTicks - _original.TotalTicks;
            if (delta != 0)
            {
                if (!_warnedTickCount)
                    _log("Optimizer: candidate has " + (_endTick - _startTick + delta) + " ticks, expected " +
                        (_endTick - _startTick) + "; such candidates are skipped as invalid.");
                _warnedTickCount = true;
                return false;
            }
            // Ordinals count only framebulk lines of the segment and are keyed by their listing
            // index in the new script (segment start plus offset).
            _ordinalOfLine.Clear();
            int ordinal = 0;
            for (int i = 0; i < segment.Count; i++)
                if (segment[i].IsFramebulk)
                    _ordinalOfLine[_segmentFirstLine + i] = ordinal++;
            _candidateLines = lines;
            _candidateScript = script;
            _engine.SetScriptKeepPosition(script, _path);
            return true;
        }

        /// <summary>
        /// Only headless runs show an end frame; otherwise this returns false without calling the
        /// engine.
        /// </summary>
        public bool ShowEndFrame()
        {
            return Headless && _engine.ShowOptimizerEndFrame();
        }

        /// <summary>
        /// Only the player position is required; velocity and movement-state reads are used without
        /// checking their results. Health is 0 when unavailable, and the player counts as dead at
        /// health 0 or less, or below the kill plane.
        /// </summary>
        public bool TrySample(out OptimSample sample)
        {
            sample = default(OptimSample);
            Vector3 position;
            if (!_bridge.TryGetPlayerPosition(out position))
                return false;
            Vector3 velocity;
            _bridge.TryGetPlayerVelocity(out velocity);
            bool grounded, sliding, wallSliding, boosted;
            _bridge.TryGetMovementState(out grounded, out sliding, out wallSliding, out boosted);
            float health, maxHealth;
            bool hasHealth = _bridge.TryGetHealth(out health, out maxHealth);
            sample.Position = position;
            sample.Velocity = velocity;
            sample.Grounded = grounded;
            sample.Health = hasHealth ? health : 0f;
            sample.Dead = (hasHealth && health <= 0f) || _bridge.PlayerBelowKillPlane;
            return true;
        }

        /// <summary>
        /// Order matters: the callback is detached and the original script reinstalled before the
        /// final savestate restore, so the game ends at the segment start with the original script
        /// loaded.
        /// </summary>
        public void Finish(string message)
        {
            _engine.OptimAimLock = null;
            _recordingBaseline = false;
            _engine.SetScriptKeepPosition(_original, _path);
            if (!FullReplay && _master != null)
                RestoreMaster();
            _engine.EndOptimizerAttempts();
            _log(message);
        }
    }
}
