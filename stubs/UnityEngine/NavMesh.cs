// Stand-in for Unity's navigation (UnityEngine.AI): the whole world counts as walkable navmesh; an agent moves in a straight line to its destination.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Every point is on the navmesh, so the nearest navmesh point is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = areaMask, hit = areaMask != 0 && maxDistance >= 0f };
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always the straight segment from source to target, whatever lies between
            // them. Unity routes around the baked navmesh and can report a partial path.
            path.points = new[] { sourcePosition, targetPosition };
            path.status = areaMask != 0 ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return areaMask != 0;
        }
    }

    public class NavMeshObstacle : Behaviour { }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private bool _hasPath;
        private Vector3 _nextPosition;
        private bool _placed;

        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance;
        public bool autoBraking = true, updatePosition = true, updateRotation = true, isStopped;
        public int areaMask = NavMesh.AllAreas;
        public Vector3 velocity;

        public bool isOnNavMesh => isActiveAndEnabled;
        public bool hasPath => _hasPath;
        public Vector3 destination { get => _hasPath ? _destination : transform.position; set => SetDestination(value); }
        public Vector3 nextPosition { get => _placed ? _nextPosition : transform.position; set { _nextPosition = value; _placed = true; if (updatePosition) transform.position = value; } }

        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); if (_hasPath) NavMesh.CalculatePath(nextPosition, _destination, areaMask, p); return p; }
            set => SetPath(value);
        }

        private void NotOnMesh(string call)
        {
            if (!isOnNavMesh) throw new InvalidOperationException("\"" + call + "\" can only be called on an active agent that has been placed on a NavMesh.");
        }

        public bool SetDestination(Vector3 target)
        {
            NotOnMesh("SetDestination");
            _destination = target;
            _hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);

        public bool SetPath(NavMeshPath path)
        {
            NotOnMesh("SetPath");
            if (path == null || path.status == NavMeshPathStatus.PathInvalid || path.points.Length == 0) { ResetPath(); return false; }
            _destination = path.points[path.points.Length - 1];
            _hasPath = true;
            return true;
        }

        public void ResetPath() { NotOnMesh("ResetPath"); _hasPath = false; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _nextPosition = newPosition;
            _placed = true;
            _hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        // One simulation step: accelerate straight toward the destination, brake inside the stopping distance.
        internal void Step(float dt)
        {
            if (!isActiveAndEnabled || dt <= 0f) return;
            if (updatePosition || !_placed) { _nextPosition = transform.position; _placed = true; }
            Vector3 want = Vector3.zero;
            if (_hasPath && !isStopped)
            {
                Vector3 to = _destination - _nextPosition;
                float dist = to.magnitude;
                if (dist > Mathf.Max(stoppingDistance, 1e-3f))
                {
                    float top = autoBraking ? Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * dist)) : speed;
                    want = to / dist * top;
                }
                else if (autoBraking) _hasPath = false;
            }
            velocity = Vector3.MoveTowards(velocity, want, acceleration * dt);
            Vector3 step = velocity * dt;
            if (_hasPath && step.magnitude > (_destination - _nextPosition).magnitude) step = _destination - _nextPosition;
            nextPosition = _nextPosition + step;
            if (updateRotation && new Vector3(velocity.x, 0f, velocity.z).sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(new Vector3(velocity.x, 0f, velocity.z)), angularSpeed * dt);
        }
    }
}
