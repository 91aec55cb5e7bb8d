// Stand-in for Unity's ParticleSystem: play state, time, seed and a real count of live particles (emitted at a rate, aging out); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Each live particle is only its age in seconds, with no position, velocity, size or
        /// colour as Unity particles have, so only counts and lifetimes can be observed.
        /// </summary>
        private readonly List<float> _ages = new List<float>();
        private float _emitCarry;
        private bool _playing, _paused, _emitting, _started;
        private System.Random _rng;

        // Unity's defaults for a new system.
        public float duration = 5f, startLifetime = 5f, emissionRate = 10f;
        public bool loop = true, playOnAwake = true;
        public int maxParticles = 1000;
        private uint _seed;
        private static readonly System.Random s_autoSeeds = new System.Random();
        public uint randomSeed { get => _seed; set { _seed = value; _rng = new System.Random((int)value); } }
        public bool useAutoRandomSeed = true;
        public float time;

        public bool isPlaying => _playing && !_paused;
        public bool isPaused => _paused;

        private IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Targets(withChildren)) p.PlaySelf();
        }

        private void PlaySelf()
        {
            _started = true;
            if (_paused) { _paused = false; return; }
            if (_playing) return;
            randomSeed = useAutoRandomSeed ? (uint)s_autoSeeds.Next(int.MinValue, int.MaxValue) : _seed;
            _playing = _emitting = true;
            time = 0f;
        }

        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem p in Targets(withChildren)) if (p._playing) p._paused = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Targets(withChildren))
            {
                p._started = true;
                p._emitting = p._paused = p._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p._ages.Clear(); p.time = 0f; }
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem p in Targets(withChildren)) p._ages.Clear();
        }

        /// <summary>
        /// The fixedTimeStep argument is ignored here and the whole span t is advanced in one step,
        /// whereas Unity, when it is true, simulates in increments of the fixed delta time.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem p in Targets(withChildren))
            {
                if (restart) { p._ages.Clear(); p._playing = false; p.PlaySelf(); }
                else if (!p._playing) p.PlaySelf();
                p.Advance(t);
                p._paused = true;
            }
        }

        // One frame of simulation: particles age and die, emission adds new ones, the clock loops or ends.
        internal void Step(float dt)
        {
            if (!_started && playOnAwake && gameObject.activeInHierarchy) PlaySelf();
            if (!_paused && (_playing || _ages.Count > 0)) Advance(dt);
        }

        private void Advance(float dt)
        {
            for (int i = _ages.Count - 1; i >= 0; i--)
                if ((_ages[i] += dt) >= startLifetime) _ages.RemoveAt(i);
            if (_emitting)
            {
                _emitCarry += emissionRate * dt;
                int n = (int)_emitCarry;
                _emitCarry -= n;
                // Newly emitted particles are spread over the step so their ages differ.
                for (int i = 0; i < n && _ages.Count < maxParticles; i++) _ages.Add((float)(_rng.NextDouble() * dt));
                time += dt;
                if (time >= duration)
                {
                    if (loop) time %= duration;
                    else { time = duration; _emitting = false; }
                }
            }
            if (!_emitting && _ages.Count == 0) _playing = false;
        }
    }
}
