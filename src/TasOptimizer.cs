using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed class OptimConstraint
    {
        public OptimObjective Variable = OptimObjective.PosY;
        public OptimOperator Op;
        public double Value;
        public OptimScope Scope;

        public override string ToString()
        {
            string op = Op == OptimOperator.Less ? "<" : (Op == OptimOperator.LessEq ? "<=" : (Op == OptimOperator.Greater ? ">" : ">="));
            return TasOptimizer.VariableName(Variable) + " " + op + " " + Value.ToString("0.###", CultureInfo.InvariantCulture) +
                (Scope == OptimScope.LastFrame ? " (Last Frame)" : " (All Frames)");
        }
    }

    public sealed class OptimMutationSettings
    {
        public bool MutateYaw = true;
        public float YawStep = 2f;
        public bool MutatePitch = true;
        public float PitchStep = 2f;
        public bool MutateFramecount = true;
        public int FramecountStep = 1;
        /// <summary>
        /// When set, a framecount change is offset against another framebulk, or undone, so the
        /// segment keeps its length.
        /// </summary>
        public bool KeepTotalTicks = true;

        public bool MutateMovement = true;
        public bool MutateDashSlide = true;
        public bool MutateJump = true;
        public bool MutateCombat;
        public bool MutateWeapons;

        public int BulksPerIteration = 1;

        public float RestartChance = 0.05f;
        public float TopFiveChance = 0.20f;
    }

    public sealed class OptimConfig
    {
        /// <summary>
        /// Samples are taken for ticks after StartTick up to and including EndTick.
        /// </summary>
        public int StartTick;
        public int EndTick;

        public OptimObjective Objective;
        public OptimDirection Direction;
        public OptimScope Scope;
        public readonly List<OptimConstraint> Constraints = new List<OptimConstraint>();

        public bool UseFastForwardHeadless;
        public bool RollbackFullReplay;
        public bool ProjectileAwareness = true;

        public bool SimulatedAnnealing;
        public double Temperature = 0.1;

        public readonly OptimMutationSettings Mutations = new OptimMutationSettings();
    }

    /// <summary>
    /// The optimizer itself: random mutation plus optional simulated annealing.
    /// This class does not simulate anything. It is given a candidate segment,
    /// a function that runs it and returns samples, and decides what to keep.
    /// </summary>
    public sealed class TasOptimizer
    {
        public readonly OptimConfig Config;
        public readonly OptimBoxSet Boxes;

        private readonly List<TasFrameLine> _baseline;
        private readonly List<TasFrameLine> _best;
        private readonly List<TasFrameLine> _current;
        private readonly System.Random _rng;
        private readonly OptimRunner _runner;

        private List<TasFrameLine> _pendingCandidate;
        private bool _pendingIsBaseline;

        public double BaselineScore { get; private set; }
        public double BestScore { get; private set; }
        public int Iterations { get; private set; }
        public int InvalidCount { get; private set; }
        public OptimOutcomeKind LastOutcome { get; private set; }

        public List<OptimSample> LastCandidateSamples { get; private set; }
        public List<OptimSample> BestSamples { get; private set; }
        public List<OptimSample> BaselineSamples { get; private set; }

        public bool Running { get; private set; }
        public IList<TasFrameLine> BestSegment { get { return _best; } }

        public const int LogCapacity = 10;
        public const int TopCapacity = 5;
        public readonly List<string> Log = new List<string>(LogCapacity);

        private readonly List<KeyValuePair<double, List<TasFrameLine>>> _top = new List<KeyValuePair<double, List<TasFrameLine>>>();

        public TasOptimizer(OptimConfig config, OptimBoxSet boxes, List<TasFrameLine> segment, OptimRunner runner, int seed)
        {
            if (config == null) throw new ArgumentNullException("config");
            if (boxes == null) throw new ArgumentNullException("boxes");
            if (segment == null) throw new ArgumentNullException("segment");
            if (runner == null) throw new ArgumentNullException("runner");
            Config = config;
            Boxes = boxes;
            _runner = runner;
            _rng = RngController.CreateUntracked(seed);

            _baseline = CloneAll(segment);
            _best = CloneAll(segment);
            _current = CloneAll(segment);
        }

        public bool HasPendingAttempt { get { return _pendingCandidate != null; } }
        public List<TasFrameLine> PendingCandidate { get { return _pendingCandidate; } }

        /// <summary>
        /// First step, used both by the synchronous path below and by the
        /// game-driven asynchronous loop: the baseline gets simulated before
        /// any mutation happens.
        /// </summary>
        public void BeginAsync()
        {
            _pendingCandidate = CloneAll(_baseline);
            _pendingIsBaseline = true;
        }

        /// <summary>Next candidate to simulate, or null when the run is over.</summary>
        public List<TasFrameLine> NextAttempt()
        {
            // Repeated calls return the same pending candidate until CompleteAttempt clears it.
            // Before the baseline completes, Running is still false, so this hands back the
            // baseline copy set up by BeginAsync. Iterations counts only mutated candidates.
            if (!Running || _pendingCandidate != null) return _pendingCandidate;
            Iterations++;
            _pendingCandidate = MakeCandidate();
            _pendingIsBaseline = false;
            return _pendingCandidate;
        }

        /// <summary>Headless path: runs everything synchronously through the delegate.</summary>
        public bool Begin()
        {
            BeginAsync();
            CompleteAttempt(_runner(CloneAll(_baseline), Config.StartTick, Config.EndTick));
            return Running;
        }

        public void Stop()
        {
            Running = false;
            _pendingCandidate = null;
        }

        public void Step()
        {
            List<TasFrameLine> candidate = NextAttempt();
            if (candidate == null) return;
            List<OptimSample> samples = _runner(CloneAll(candidate), Config.StartTick, Config.EndTick);
            CompleteAttempt(samples);
        }

        /// <summary>Called by the simulation code with the samples of the pending candidate.</summary>
        public void CompleteAttempt(List<OptimSample> samples)
        {
            List<TasFrameLine> candidate = _pendingCandidate;
            bool isBaseline = _pendingIsBaseline;
            // Pending is cleared before scoring so that the next NextAttempt builds a fresh
            // candidate. A call with nothing pending is ignored.
            _pendingCandidate = null;
            if (candidate == null) return;

            double score;
            OptimOutcomeKind outcome;

            if (isBaseline)
            {
                double baseScore;
                // An invalid baseline leaves its score at negative infinity, so the first valid
                // candidate always becomes the new best.
                outcome = Evaluate(samples, out baseScore);
                BaselineScore = baseScore;
                LastOutcome = outcome;

                // Only a missing or empty sample list stops the run here. A baseline that dies or
                // breaks a rule still becomes the starting best.
                if (outcome == OptimOutcomeKind.NoSimulation)
                {
                    AddLog("Baseline could not be simulated; optimizer not started.");
                    Running = false;
                    return;
                }
                if (outcome != OptimOutcomeKind.Valid)
                    AddLog("Baseline is invalid (" + outcome + "); searching from it anyway.");

                BaselineSamples = samples;
                BestScore = BaselineScore;
                BestSamples = samples;
                Running = true;
                AddLog("Baseline score: " + BaselineScore.ToString("0.####", CultureInfo.InvariantCulture));
                return;
            }

            // Samples of invalid tries are kept here too, so the last attempt can be inspected
            // whatever its outcome.
            LastCandidateSamples = samples;
            outcome = Evaluate(samples, out score);
            LastOutcome = outcome;

            // Invalid candidates only bump the counter and leave the best untouched. This includes
            // calls with null samples.
            if (outcome != OptimOutcomeKind.Valid)
            {
                InvalidCount++;
                return;
            }

            if (IsBetter(score, BestScore))
            {
                double delta = score - BestScore;
                BestScore = score;
                ReplaceSegment(_best, candidate);
                ReplaceSegment(_current, candidate);
                BestSamples = samples;
                RememberTop(score, candidate);
                AddLog("Found new best value: " + score.ToString("0.####", CultureInfo.InvariantCulture) +
                    " (delta: " + delta.ToString("+0.####;-0.####", CultureInfo.InvariantCulture) + ")");
            }
            else if (Config.SimulatedAnnealing && AcceptWorse(score - BestScore))
            {
                // Simulated annealing may walk through worse candidates so it
                // can route around an obstacle; the best segment and score
                // stay as they are.
                ReplaceSegment(_current, candidate);
            }
        }

        // ------------------------------------------------------------------
        // Mutation
        // ------------------------------------------------------------------

        private List<TasFrameLine> MakeCandidate()
        {
            OptimMutationSettings m = Config.Mutations;
            float roll = (float)_rng.NextDouble();

            List<TasFrameLine> source;
            // RestartChance and TopFiveChance are cumulative thresholds on one roll. With 0.05 and
            // 0.20, rolls below 0.05 restart from the baseline, rolls below 0.25 take a random top
            // entry, and the rest mutate the current segment. While the top list is empty, that
            // middle band falls through to the current segment.
            if (roll < m.RestartChance)
                source = _baseline;
            else if (roll < m.RestartChance + m.TopFiveChance && _top.Count > 0)
                source = _top[_rng.Next(_top.Count)].Value;
            else
                source = _current;

            List<TasFrameLine> candidate = CloneAll(source);

            // At least one mutation is applied even if BulksPerIteration is zero or negative. The
            // same framebulk may be picked more than once.
            int bulks = Math.Max(1, m.BulksPerIteration);
            for (int i = 0; i < bulks; i++)
            {
                int index = PickFramebulk(candidate);
                // -1 means the segment has no framebulks, so the candidate comes back unmutated.
                if (index < 0) break;
                MutateLine(candidate, index);
            }
            return candidate;
        }

        /// <summary>
        /// Picks a random framebulk, never a marker: optim_start and optim_end
        /// are what defines the editable segment and must survive untouched.
        /// </summary>
        private int PickFramebulk(List<TasFrameLine> segment)
        {
            List<int> choices = new List<int>();
            for (int i = 0; i < segment.Count; i++)
                if (segment[i].IsFramebulk) choices.Add(i);
            if (choices.Count == 0) return -1;
            return choices[_rng.Next(choices.Count)];
        }

        private void MutateLine(List<TasFrameLine> segment, int index)
        {
            OptimMutationSettings m = Config.Mutations;
            TasFrameLine line = segment[index];

            // Collect the mutations that are both enabled and applicable, then
            // pick exactly one.
            List<Action<TasFrameLine>> options = new List<Action<TasFrameLine>>();

            // Angles left unchanged in the script are never mutated, so a mutation never
            // introduces an explicit angle where the line had none.
            if (m.MutateYaw && !line.Yaw.Unchanged) options.Add(l => { l.Yaw = Nudge(l.Yaw, m.YawStep); });
            if (m.MutatePitch && !line.Pitch.Unchanged) options.Add(l => { l.Pitch = Nudge(l.Pitch, m.PitchStep); });
            // The count is clamped to 1, so the real change can be smaller than the step. A count
            // of 2 with a step of -3 becomes 1, a change of -1.
            if (m.MutateFramecount) options.Add(l => { l.Count = Math.Max(1, l.Count + SignedStep(m.FramecountStep)); });

            // XOR toggles exactly one flag, so each button mutation presses or releases a single
            // input.
            if (m.MutateMovement)
                options.Add(l => { l.Buttons ^= RandomFlag(TasButtons.Forward, TasButtons.Back, TasButtons.Left, TasButtons.Right); });
            if (m.MutateDashSlide)
                options.Add(l => { l.Buttons ^= RandomFlag(TasButtons.Dash, TasButtons.Slide); });
            if (m.MutateJump)
                options.Add(l => { l.Buttons ^= TasButtons.Jump; });
            if (m.MutateCombat)
                options.Add(l => { l.Buttons ^= RandomFlag(TasButtons.Fire1, TasButtons.Fire2, TasButtons.Punch, TasButtons.Whiplash); });
            if (m.MutateWeapons)
                options.Add(l => { l.Buttons ^= RandomFlag(TasButtons.Slot1, TasButtons.Slot2, TasButtons.Slot3, TasButtons.Slot4, TasButtons.Slot5, TasButtons.Slot6); });

            if (options.Count == 0) return;

            int oldCount = line.Count;
            options[_rng.Next(options.Count)].Invoke(line);

            // Only the framecount mutation changes Count, so the other mutations never trigger
            // compensation.
            if (line.Count != oldCount && m.KeepTotalTicks)
                CompensateTotal(segment, index, oldCount);
        }

        /// <summary>
        /// Keeps the total duration of the editable segment fixed after a
        /// framecount change by pulling the difference from another framebulk.
        /// Without this, optim_end would drift and stop being a fixed tick.
        /// </summary>
        public static void CompensateTotal(List<TasFrameLine> segment, int changedIndex, int oldCount)
        {
            int delta = segment[changedIndex].Count - oldCount;
            if (delta == 0) return;

            // The whole difference goes to the first other framebulk that can absorb it while
            // keeping a count of at least 1. It is never split across several bulks. Example:
            // counts 5, 3, 4 with the first changed from 5 to 7 become 7, 1, 4. Non-framebulk
            // lines are skipped.
            for (int i = 0; i < segment.Count; i++)
            {
                if (i == changedIndex || !segment[i].IsFramebulk) continue;
                int adjusted = segment[i].Count - delta;
                if (adjusted >= 1)
                {
                    segment[i].Count = adjusted;
                    return;
                }
            }

            // No room to compensate, so the change is undone instead of
            // silently moving the end tick.
            segment[changedIndex].Count = oldCount;
        }

        private AngleToken Nudge(AngleToken angle, float maxStep)
        {
            // The nudge is random in both direction and size, so repeated
            // iterations keep exploring instead of drifting one way.
            double step = (_rng.NextDouble() * 2 - 1) * maxStep;
            // A step smaller than 0.01 in size is pushed out to ±0.01, so a nudge always changes
            // the angle. Exactly 0 becomes +0.01. With maxStep 2, the step lies in [-2, 2).
            if (step > -0.01 && step < 0.01) step = step < 0 ? -0.01 : 0.01;
            // The text is rebuilt too, since files are written from it.
            return angle.IsDelta ? AngleToken.Delta(angle.Value + step) : AngleToken.Absolute(angle.Value + step);
        }

        private int SignedStep(int max)
        {
            // Magnitude runs from 1 to max inclusive, so max 3 gives ±1, ±2 or ±3. A max of zero
            // or below behaves as 1.
            int magnitude = 1 + _rng.Next(Math.Max(1, max));
            return _rng.Next(2) != 0 ? magnitude : -magnitude;
        }

        private TasButtons RandomFlag(params TasButtons[] flags)
        {
            return flags[_rng.Next(flags.Length)];
        }

        // ------------------------------------------------------------------
        // Acceptance (simulated annealing)
        // ------------------------------------------------------------------

        private bool AcceptWorse(double delta)
        {
            // A temperature of zero or below turns acceptance of worse candidates off entirely.
            if (Config.Temperature <= 0) return false;
            // delta is the score minus the current best, so it is normally zero or negative and
            // the chance falls from 1 toward 0. With Temperature 0.1, a candidate 0.1 worse is
            // kept with chance exp(-1), about 0.37, and one 0.5 worse with about 0.007. Scores
            // within the 1e-9 margin give a chance of at least 1 and are always kept.
            double chance = Math.Exp(delta / Config.Temperature);
            return _rng.NextDouble() < chance;
        }

        // ------------------------------------------------------------------
        // Evaluation
        // ------------------------------------------------------------------

        /// <summary>
        /// Turns a pile of samples into a score. Higher is better: the
        /// Direction setting has already been folded into the sign here, so the
        /// search loop only ever has to compare "greater".
        /// </summary>
        public OptimOutcomeKind Evaluate(List<OptimSample> samples, out double score)
        {
            score = double.NegativeInfinity;
            if (samples == null || samples.Count == 0) return OptimOutcomeKind.NoSimulation;

            // Checks run in a fixed order and the first failure decides the outcome: death, then
            // keep-out boxes, then waypoints, then constraints. The score stays at negative
            // infinity for every invalid outcome.
            for (int i = 0; i < samples.Count; i++)
                if (samples[i].Dead) return OptimOutcomeKind.InvalidDeath;

            foreach (OptimBox keepOut in Boxes.Enabled(OptimBoxKind.KeepOut))
                if (TouchesAny(keepOut, samples)) return OptimOutcomeKind.InvalidKeepOut;

            foreach (OptimBox waypoint in Boxes.Enabled(OptimBoxKind.Waypoint))
                if (!TouchesAny(waypoint, samples)) return OptimOutcomeKind.InvalidWaypoint;

            for (int i = 0; i < Config.Constraints.Count; i++)
                if (!ConstraintHolds(Config.Constraints[i], samples)) return OptimOutcomeKind.InvalidConstraint;

            score = Objective(samples);
            return OptimOutcomeKind.Valid;
        }

        private bool TouchesAny(OptimBox box, List<OptimSample> samples)
        {
            for (int i = 0; i < samples.Count; i++)
            {
                // The first sample is tested by containment. Later ones are tested by the path
                // from the previous sample, so a box crossed between two sampled ticks still
                // counts.
                if (i == 0)
                {
                    if (box.Contains(samples[0].Position)) return true;
                    continue;
                }
                float unused;
                if (OptimBoxSet.Touches(box, samples[i - 1].Position, samples[i].Position, false, out unused))
                    return true;
            }
            return false;
        }

        private bool ConstraintHolds(OptimConstraint c, List<OptimSample> samples)
        {
            // Evaluate rejects empty sample lists first, so the last sample always exists here.
            if (c.Scope == OptimScope.LastFrame)
                return Compare(Value(c.Variable, samples[samples.Count - 1]), c);

            for (int i = 0; i < samples.Count; i++)
                if (!Compare(Value(c.Variable, samples[i]), c)) return false;
            return true;
        }

        private static bool Compare(double v, OptimConstraint c)
        {
            switch (c.Op)
            {
                case OptimOperator.Less: return v < c.Value;
                case OptimOperator.LessEq: return v <= c.Value;
                case OptimOperator.Greater: return v > c.Value;
                // Any operator other than the first three compares with >=, matching the ">="
                // fallback in OptimConstraint.ToString.
                default: return v >= c.Value;
            }
        }

        private double Objective(List<OptimSample> samples)
        {
            OptimConfig cfg = Config;

            if (cfg.Objective == OptimObjective.ReachGoalFastest)
                return ReachGoalScore(samples);

            double raw;
            // The distance to the nearest goal box over all samples is negated so that closer
            // scores higher. Direction and Scope are ignored. With no enabled goal boxes, the
            // score is 0.
            if (cfg.Objective == OptimObjective.DistanceToGoal)
            {
                double best = double.PositiveInfinity;
                foreach (OptimBox goal in Boxes.Enabled(OptimBoxKind.Goal))
                    for (int i = 0; i < samples.Count; i++)
                        best = Math.Min(best, goal.DistanceTo(samples[i].Position));
                if (double.IsPositiveInfinity(best)) best = 0;
                return -best;
            }

            // With all-frames scope, the peak counts even when minimizing. Minimize PosY over
            // heights 3, 7, 5 takes 7 and scores -7.
            if (cfg.Scope == OptimScope.LastFrame)
                raw = Value(cfg.Objective, samples[samples.Count - 1]);
            else
            {
                raw = double.NegativeInfinity;
                for (int i = 0; i < samples.Count; i++)
                    raw = Math.Max(raw, Value(cfg.Objective, samples[i]));
            }

            return cfg.Direction == OptimDirection.Maximize ? raw : -raw;
        }

        /// <summary>
        /// Reaching the goal always beats any amount of further distance
        /// improvement, and among goal-reaching attempts the earliest arrival
        /// wins, with velocity only breaking ties. A candidate that never
        /// reaches it is scored by how close it gets, so the search keeps
        /// climbing toward it across iterations.
        /// </summary>
        private double ReachGoalScore(List<OptimSample> samples)
        {
            double bestTick = double.PositiveInfinity;
            double bestVelocity = 0;
            bool reached = false;

            foreach (OptimBox goal in Boxes.Enabled(OptimBoxKind.Goal))
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    float fraction = 0;
                    bool hit = i == 0
                        ? goal.Contains(samples[0].Position)
                        : OptimBoxSet.Touches(goal, samples[i - 1].Position, samples[i].Position, false, out fraction);
                    if (!hit) continue;

                    // The arrival tick is interpolated between the two samples around the
                    // crossing. A previous sample at tick 50 with fraction 0.25 gives 50.25. A hit
                    // on the first sample uses that sample's own tick.
                    double tick = samples[Math.Max(0, i - 1)].Tick + (i == 0 ? 0 : fraction);
                    // Only the first hit per goal box counts. With several goals, the earliest
                    // arrival across them wins.
                    if (tick >= bestTick) break;

                    bestTick = tick;
                    // Speed comes from the sample after the crossing, not the one before it.
                    bestVelocity = samples[i].Velocity.magnitude;
                    reached = true;
                    break;
                }
            }

            // Worked example: with EndTick 200, arrival at tick 120.25 with speed 30 scores
            // 1000000 + 79750 + 0.03 = 1079750.03. One tick earlier is worth 1000, while speed adds
            // only 0.001 per unit. Any arrival scores at least 1000000, and a miss zero or below.
            if (reached)
            {
                // Earlier arrival dominates; velocity is a tiebreaker and
                // nothing more.
                return 1000000.0 + (Config.EndTick - bestTick) * 1000.0 + bestVelocity * 0.001;
            }

            double minDistance = double.PositiveInfinity;
            foreach (OptimBox goal in Boxes.Enabled(OptimBoxKind.Goal))
                for (int i = 0; i < samples.Count; i++)
                    minDistance = Math.Min(minDistance, goal.DistanceTo(samples[i].Position));
            if (double.IsPositiveInfinity(minDistance)) minDistance = 0;
            return -minDistance;
        }

        /// <summary>
        /// The goal-based objectives have no per-sample value and read as 0 here, including inside
        /// constraints.
        /// </summary>
        public static double Value(OptimObjective v, OptimSample s)
        {
            switch (v)
            {
                case OptimObjective.PosX: return s.Position.x;
                case OptimObjective.PosY: return s.Position.y;
                case OptimObjective.PosZ: return s.Position.z;
                case OptimObjective.VelX: return s.Velocity.x;
                case OptimObjective.VelY: return s.Velocity.y;
                case OptimObjective.VelZ: return s.Velocity.z;
                // Horizontal speed ignores vertical velocity, so (3, 9, 4) gives 5.
                case OptimObjective.SpeedXZ: return Math.Sqrt(s.Velocity.x * s.Velocity.x + s.Velocity.z * s.Velocity.z);
                case OptimObjective.Speed3D: return s.Velocity.magnitude;
                default: return 0;
            }
        }

        public static string VariableName(OptimObjective v)
        {
            switch (v)
            {
                case OptimObjective.PosX: return "pos.x";
                case OptimObjective.PosY: return "pos.y";
                case OptimObjective.PosZ: return "pos.z";
                case OptimObjective.VelX: return "vel.x";
                case OptimObjective.VelY: return "vel.y";
                case OptimObjective.VelZ: return "vel.z";
                case OptimObjective.SpeedXZ: return "speed_xz";
                case OptimObjective.Speed3D: return "speed_3d";
                case OptimObjective.ReachGoalFastest: return "reach_goal";
                case OptimObjective.DistanceToGoal: return "distance_to_goal";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Against a best of negative infinity, any finite score counts as better.
        /// </summary>
        public bool IsBetter(double candidate, double best)
        {
            // An epsilon keeps floating point noise from looking like progress.
            return candidate > best + 1e-9;
        }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------

        private void RememberTop(double score, List<TasFrameLine> segment)
        {
            _top.Add(new KeyValuePair<double, List<TasFrameLine>>(score, CloneAll(segment)));
            // Entries are sorted by descending score and trimmed to the five highest. Each entry
            // holds its own list, separate from _best.
            _top.Sort((a, b) => b.Key.CompareTo(a.Key));
            if (_top.Count > TopCapacity)
                _top.RemoveRange(TopCapacity, _top.Count - TopCapacity);
        }

        private void AddLog(string line)
        {
            Log.Add(line);
            if (Log.Count > LogCapacity)
                Log.RemoveAt(0);
        }

        private static List<TasFrameLine> CloneAll(List<TasFrameLine> source)
        {
            List<TasFrameLine> copy = new List<TasFrameLine>(source.Count);
            for (int i = 0; i < source.Count; i++)
                copy.Add(source[i].Clone());
            return copy;
        }

        private static void ReplaceSegment(List<TasFrameLine> target, List<TasFrameLine> source)
        {
            // The target list is refilled in place, so BestSegment keeps returning the same list,
            // which always shows the current best.
            target.Clear();
            target.AddRange(CloneAll(source));
        }

        // ------------------------------------------------------------------
        // Marker handling
        // ------------------------------------------------------------------

        /// <summary>optim_start and optim_end bracket the editable segment.</summary>
        public static bool FindMarkers(TasScript script, out int startIndex, out int endIndex)
        {
            startIndex = -1;
            endIndex = -1;
            for (int i = 0; i < script.Lines.Count; i++)
            {
                List<string> commands = script.Lines[i].Commands;
                for (int c = 0; c < commands.Count; c++)
                {
                    string command = commands[c].Trim().ToLowerInvariant();
                    // Matching ignores case and surrounding whitespace, and bxt_tas_optim_init
                    // also counts as a start marker. Only the first start counts. The last
                    // optim_end after it wins, and optim_end lines before the start are ignored.
                    if (startIndex < 0 && (command == "optim_start" || command == "bxt_tas_optim_init"))
                    {
                        startIndex = i;
                        continue;
                    }
                    if (command == "optim_end" && startIndex >= 0)
                        endIndex = i;
                }
            }
            // An optim_end that appears only on the start line fails this check.
            return startIndex >= 0 && endIndex > startIndex;
        }

        /// <summary>
        /// Converts the optim_start / optim_end markers into absolute tick
        /// numbers.
        /// </summary>
        public static bool ResolveMarkerTicks(TasScript script, out int startTick, out int endTick)
        {
            startTick = -1;
            endTick = -1;
            int startIndex, endIndex;
            if (!FindMarkers(script, out startIndex, out endIndex)) return false;
            // Both ticks are where the marker lines begin, so the segment runs from the start
            // line's first tick up to, but not including, the end line.
            startTick = script.LineStartTick(startIndex);
            endTick = script.LineStartTick(endIndex);
            return startTick >= 0 && endTick > startTick;
        }

        // ------------------------------------------------------------------
        // Aim-at-target
        // ------------------------------------------------------------------

        /// <summary>
        /// Yaw and pitch that look from the eye position straight at the target,
        /// taken from Unity's LookRotation. Pitch is negative when looking up.
        /// </summary>
        public static void AimAngles(Vector3 eye, Vector3 target, float jitterDegrees, System.Random rng,
            out double yaw, out double pitch)
        {
            Vector3 direction = target - eye;
            // A zero-length direction falls back to world forward, giving yaw 0 and pitch 0.
            if (direction.sqrMagnitude < 1e-9f) direction = Vector3.forward;

            Quaternion look = Quaternion.LookRotation(direction.normalized);
            Vector3 euler = look.eulerAngles;

            // eulerAngles.x lies in [0, 360), and values above 180 wrap to negative, so 350
            // becomes -10.
            pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            yaw = euler.y;

            if (jitterDegrees > 0 && rng != null)
            {
                // Each angle is jittered independently and uniformly within ±jitterDegrees, so yaw
                // can leave [0, 360).
                yaw += (rng.NextDouble() * 2 - 1) * jitterDegrees;
                pitch += (rng.NextDouble() * 2 - 1) * jitterDegrees;
            }
        }

        /// <summary>
        /// Points a framebulk at the target and marks both angles absolute.
        /// Relative angles are deliberately not used: repeated optimizer
        /// iterations would accumulate drift and the start would stop looking at
        /// the target.
        /// </summary>
        public static void LockFrameToTarget(TasFrameLine line, Vector3 eye, Vector3 target, float jitterDegrees, System.Random rng)
        {
            double yaw, pitch;
            AimAngles(eye, target, jitterDegrees, rng, out yaw, out pitch);
            line.Yaw = AngleToken.Absolute(yaw);
            line.Pitch = AngleToken.Absolute(pitch);
        }

        /// <summary>
        /// Replaces ticks [startTick, endTick) with the winning segment.
        ///
        /// Only safe when every tick outside the range is already trusted. That is
        /// true when optimising from a checkpoint (ticks before optim_start were
        /// simulated exactly during recording) and false for a run that replayed
        /// from tick 0, where ticks after optim_end may have drifted. The caller
        /// decides which mode it is in; this method does not guess.
        /// </summary>
        public static bool SpliceSegment(TasScript script, int startTick, int endTick, IList<TasFrameLine> segment, out string error)
        {
            error = null;
            if (script == null || segment == null)
            {
                error = "No script or segment.";
                return false;
            }

            TickLocation start = script.Locate(startTick);
            TickLocation end = script.Locate(endTick);
            if (!start.Valid || !end.Valid)
            {
                error = "Start or end tick is outside the script.";
                return false;
            }
            if (start.TickWithinLine != 0 || end.TickWithinLine != 0)
            {
                error = "Start and end must fall on framebulk boundaries. Split the bulk first.";
                return false;
            }

            // The number of lines to replace comes from line indices. The segment may hold a
            // different number of lines as long as its tick total matches.
            int removed = end.LineIndex - start.LineIndex;
            if (removed <= 0)
            {
                error = "Segment is empty.";
                return false;
            }

            int newTotal = 0;
            List<TasFrameLine> replacement = new List<TasFrameLine>(segment.Count);
            for (int i = 0; i < segment.Count; i++)
            {
                replacement.Add(segment[i].Clone());
                // Only framebulk counts add to the total. Example: startTick 100 and endTick 160
                // need framebulks summing to 60.
                if (segment[i].IsFramebulk) newTotal += segment[i].Count;
            }

            if (newTotal != endTick - startTick)
            {
                // Splicing a segment that changed length would shift every tick
                // after it.
                error = "Winning segment has " + newTotal + " ticks, original has " + (endTick - startTick) +
                    ". Splicing would shift later ticks.";
                return false;
            }

            script.Lines.RemoveRange(start.LineIndex, removed);
            script.Lines.InsertRange(start.LineIndex, replacement);
            script.InvalidateTimeline();
            return true;
        }

        /// <summary>
        /// Writes just the winning segment out as its own script, for review.
        /// The script's properties are carried over.
        /// </summary>
        public static void SaveSegment(TasScript script, IList<TasFrameLine> segment, string path)
        {
            TasScript copy = new TasScript();
            copy.Properties = script != null ? script.Properties : new TasProperties();
            for (int i = 0; i < segment.Count; i++)
                copy.Lines.Add(segment[i].Clone());
            copy.Save(path);
        }

        /// <summary>
        /// Describes the dominant and secondary axes of the facing direction,
        /// along with yaw, pitch and origin.
        /// </summary>
        public static string FacingText(Vector3 forward, Vector3 origin, float yaw, float pitch)
        {
            if (forward.sqrMagnitude < 1e-9f) forward = Vector3.forward;
            forward.Normalize();

            float ax = Mathf.Abs(forward.x);
            float ay = Mathf.Abs(forward.y);
            float az = Mathf.Abs(forward.z);

            // The primary axis has the largest absolute component, and the secondary the largest
            // of the other two. Forward (0.6, 0, -0.8) reads "-Z (0.80)", then "+X (0.60)".
            string primary = AxisName(forward, ax, ay, az, out var pv, -1);
            int primaryIndex = AxisIndex(ax, ay, az, -1);
            string secondary = AxisName(forward, ax, ay, az, out var sv, primaryIndex);

            return "Facing: " + primary + " (" + pv.ToString("0.00", CultureInfo.InvariantCulture) + ")" +
                " | Secondary: " + secondary + " (" + sv.ToString("0.00", CultureInfo.InvariantCulture) + ")" +
                " | Yaw: " + yaw.ToString("0.0", CultureInfo.InvariantCulture) +
                " Pitch: " + pitch.ToString("0.0", CultureInfo.InvariantCulture) +
                " | Origin: " + origin.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                origin.y.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                origin.z.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>0 for x, 1 for y, 2 for z; the excluded axis is skipped.</summary>
        private static int AxisIndex(float ax, float ay, float az, int exclude)
        {
            int index = -1;
            float best = -1f;
            // Strict comparisons send ties to the earlier axis, x before y before z. Starting best
            // at -1 means an axis is always chosen, even for an all-zero vector.
            if (exclude != 0 && ax > best) { best = ax; index = 0; }
            if (exclude != 1 && ay > best) { best = ay; index = 1; }
            if (exclude != 2 && az > best) { best = az; index = 2; }
            return index;
        }

        private static string AxisName(Vector3 f, float ax, float ay, float az, out float value, int exclude)
        {
            int index = AxisIndex(ax, ay, az, exclude);
            value = index == 0 ? ax : (index == 1 ? ay : az);
            float signed = index == 0 ? f.x : (index == 1 ? f.y : f.z);
            string letter = index == 0 ? "X" : (index == 1 ? "Y" : "Z");
            return (signed < 0 ? "-" : "+") + letter;
        }
    }
}
