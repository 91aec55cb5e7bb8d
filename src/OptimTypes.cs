/*
 * Declares the shared vocabulary of an optimizer: goal and keep-out box kinds, objective targets,
 * comparison operators, outcome kinds and scope, a per-tick sample of player state, a delegate
 * that turns a candidate list of frame lines and a tick range into samples, and a host interface
 * for capturing, restoring, activating candidates and sampling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillTAS
{
    public enum OptimBoxKind { Goal, KeepOut, Waypoint }

    public enum OptimDirection { Maximize, Minimize }

    public enum OptimObjective
    {
        ReachGoalFastest, PosX, PosY, PosZ, VelX, VelY, VelZ, SpeedXZ, Speed3D, DistanceToGoal
    }

    public enum OptimOperator { Less, LessEq, Greater, GreaterEq }

    public enum OptimOutcomeKind
    {
        Valid, InvalidConstraint, InvalidKeepOut, InvalidWaypoint, InvalidDeath, NoSimulation
    }

    public enum OptimScope { LastFrame, AllFrames }

    public struct OptimSample
    {
        public int Tick;
        public Vector3 Position, Velocity;
        public bool Grounded;
        public float Health;
        public bool Dead;
    }

    public delegate List<OptimSample> OptimRunner(List<TasFrameLine> candidate, int startTick, int endTick);

    public interface IOptimizerHost
    {
        int CurrentTick { get; }
        bool FullReplay { get; }
        /// <summary>
        /// Capture and restore return bools, so a host can report a failed snapshot rather than
        /// throw.
        /// </summary>
        bool CaptureMaster();
        bool RestoreMaster();
        void EnterSegment();
        bool ActivateCandidate(List<TasFrameLine> segment);
        bool ShowEndFrame();
        bool TrySample(out OptimSample sample);
        void Finish(string message);
    }
}
