using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// Drives the whole optimisation loop from the game's own frame-end hook:
    /// capture the editable start state once, then for every candidate restore
    /// that state, simulate the segment, and hand the samples to the optimizer,
    /// which keeps whatever scores best. The master savestate is captured only
    /// once, at the start tick.
    /// </summary>
    public sealed class TasOptimizerRunner
    {
        private readonly TasOptimizer _optimizer;
        private readonly IOptimizerHost _host;

        private readonly List<OptimSample> _samples = new List<OptimSample>();
        private bool _attemptActive;
        private bool _seeking = true;
        private bool _waitingForStart;
        private bool _finished;
        private bool _endFramePending;

        private const int MaxRollsPerFrame = 16;

        public TasOptimizerRunner(TasOptimizer optimizer, IOptimizerHost host)
        {
            if (optimizer == null) throw new ArgumentNullException("optimizer");
            if (host == null) throw new ArgumentNullException("host");
            _optimizer = optimizer;
            _host = host;
        }

        public bool Finished { get { return _finished; } }
        public TasOptimizer Optimizer { get { return _optimizer; } }

        /// <summary>
        /// True while playback is still winding toward the start tick and the
        /// optimizer must not be shown as running yet.
        /// </summary>
        public bool Seeking { get { return !_finished && (_seeking || _waitingForStart); } }

        public void Cancel()
        {
            if (_finished) return;
            _optimizer.Stop();
            Finish("Optimizer stopped.");
        }

        public void OnFrameEnd()
        {
            if (_finished) return;

            int tick = _host.CurrentTick;
            int start = _optimizer.Config.StartTick;
            int end = _optimizer.Config.EndTick;

            // The deferred end frame is handled before anything else, so the shown attempt
            // completes on the following frame.
            if (_endFramePending)
            {
                _endFramePending = false;
                CompleteAttempt();
                return;
            }

            if (_seeking)
            {
                // Seeking must land exactly on the start tick, since the master savestate is
                // captured there. Overshooting ends the run.
                if (tick < start) return;
                if (tick > start)
                {
                    Finish("Playback passed the start tick before the optimizer began. Rewind and start again.");
                    return;
                }
                _seeking = false;

                if (!_host.CaptureMaster())
                {
                    Finish("Optimizer stopped: the master savestate could not be captured at the start tick.");
                    return;
                }

                _optimizer.BeginAsync();
                BeginAttempt();
                return;
            }

            if (!_attemptActive)
            {
                BeginAttempt();
                return;
            }

            if (_waitingForStart)
            {
                // With full replay, the candidate plays up to the start tick before the segment is
                // entered. Overshooting rejects this candidate and starts the next.
                if (tick < start) return;
                _waitingForStart = false;
                if (tick > start)
                {
                    if (RejectAttempt()) BeginAttempt();
                    return;
                }
                _host.EnterSegment();
                return;
            }

            OptimSample sample;
            // Only ticks after start up to end are sampled. A death ends the attempt at once.
            if (tick > start && tick <= end && _host.TrySample(out sample))
            {
                sample.Tick = tick;
                _samples.Add(sample);
                if (sample.Dead)
                {
                    EndAttempt();
                    return;
                }
            }

            if (tick >= end)
                EndAttempt();
        }

        private void EndAttempt()
        {
            // When the host shows the end frame, completion waits one more frame.
            if (_host.ShowEndFrame())
            {
                _endFramePending = true;
                return;
            }
            CompleteAttempt();
        }

        private void BeginAttempt()
        {
            // A failed setup counts as an invalid attempt, and a baseline that fails setup stops
            // the run. At most 16 candidates are rolled per frame. With no attempt active, the
            // next frame tries again.
            for (int guard = 0; guard < MaxRollsPerFrame; guard++)
            {
                List<TasFrameLine> candidate = _optimizer.NextAttempt();
                if (candidate == null)
                {
                    Finish("Optimizer finished.");
                    return;
                }

                _samples.Clear();
                if (_host.ActivateCandidate(candidate) && _host.RestoreMaster())
                {
                    _attemptActive = true;
                    _waitingForStart = _host.FullReplay;
                    if (!_waitingForStart) _host.EnterSegment();
                    return;
                }

                // This candidate could not even be set up, so it is discarded
                // and the next one is tried immediately rather than waiting a
                // whole frame.
                if (!RejectAttempt()) return;
            }

            // Too many candidates in a row refused to start. Leave the world
            // restored instead of spinning a single frame forever.
            if (!_host.FullReplay) _host.RestoreMaster();
        }

        private void CompleteAttempt()
        {
            _attemptActive = false;
            // A copy is handed over because _samples is cleared for the next attempt.
            _optimizer.CompleteAttempt(new List<OptimSample>(_samples));
            // Running drops here only after a baseline without samples, or after Stop.
            if (!_optimizer.Running)
            {
                Finish("Optimizer stopped: baseline could not be simulated.");
                return;
            }
            BeginAttempt();
        }

        private bool RejectAttempt()
        {
            _attemptActive = false;
            _waitingForStart = false;
            _optimizer.CompleteAttempt(null);
            if (!_optimizer.Running)
            {
                Finish("Optimizer stopped: baseline could not be simulated.");
                return false;
            }
            return true;
        }

        private void Finish(string message)
        {
            // Repeated calls do nothing, so both Cancel and the internal stops can reach this.
            if (_finished) return;
            _finished = true;
            _attemptActive = false;
            _waitingForStart = false;
            _endFramePending = false;
            _optimizer.Stop();
            _host.Finish(message);
        }
    }
}
