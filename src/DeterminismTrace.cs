/*
 * Writes one CSV row per call of Row, which is meant to be called once per tick with the
 * GameBridge. At tick 0, Begin closes any open file and opens a new one with a header. Later calls
 * append rows until MaxRows, after which they return without writing. Each row carries the tick,
 * Time.time and Time.fixedTime, the player's state, two 64-bit checksums and a name-sorted list of
 * moving bodies. Writes are buffered, flushed every FlushEveryRows rows, at the cap and on Close.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace UltrakillTAS
{
    // A per-tick CSV of the raw simulation state: the player's position and
    // velocity, a checksum over every Rigidbody's position and velocity, an
    // enemy checksum over transform, active state and Animator state, plus up
    // to MaxBodies moving rigidbodies as (name, position, velocity) so a
    // differing row names the body. Tick 0 starts a fresh file next to the
    // plugin DLL; at most MaxRows rows are written.
    public sealed class DeterminismTrace
    {
        /// <summary>
        /// At one row per call, a trace stops after 6000 ticks.
        /// </summary>
        private const int MaxRows = 6000;
        /// <summary>
        /// Rows written since the last flush can be lost if the process dies before Close.
        /// </summary>
        private const int FlushEveryRows = 250;
        // Moving bodies are collected up to MaxCandidates, then sorted by name
        // before truncation to MaxBodies, so the kept set does not depend on the
        // FindObjectsOfType order.
        private const int MaxBodies = 12;
        /// <summary>
        /// Limits the number of candidate strings built per tick; bodies past this point still
        /// count toward the checksum.
        /// </summary>
        private const int MaxCandidates = 300;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Null when no trace is open or opening failed; every Row call is then ignored until tick
        /// 0 opens a new file.
        /// </summary>
        private StreamWriter _writer;
        private int _rows;
        /// <summary>
        /// Static, so the looked-up type is shared by all instances. The lookup repeats on each
        /// call while it stays null.
        /// </summary>
        private static Type _enemyType;
        public string FilePath { get; private set; }

        public void Row(int tick, GameBridge bridge)
        {
            if (tick == 0)
            {
                Begin();
            }
            if (_writer == null || _rows >= MaxRows)
            {
                return;
            }

            Vector3 position;
            bridge.TryGetPlayerPosition(out position);
            Vector3 velocity;
            bridge.TryGetPlayerVelocity(out velocity);

            // Checksum over every Rigidbody's position and velocity.
            int rigidbodyCount = 0;
            // Per-body hashes are summed, and addition ignores order, so the FindObjectsOfType
            // order does not change the checksum.
            ulong checksum = 0UL;
            System.Collections.Generic.List<string> movingBodies = new System.Collections.Generic.List<string>(32);
            foreach (UnityEngine.Object body in UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Rigidbody)))
            {
                UnityEngine.Rigidbody r = body as UnityEngine.Rigidbody;
                if (r == null)
                {
                    continue;
                }
                UnityEngine.Vector3 p = r.position;
                UnityEngine.Vector3 v = r.velocity;
                rigidbodyCount++;
                // FNV-1a over the raw bits of each component: xor the word in, then multiply by
                // the prime.
                ulong h = 1469598103934665603UL;
                h = (h ^ Bits(p.x)) * 1099511628211UL;
                h = (h ^ Bits(p.y)) * 1099511628211UL;
                h = (h ^ Bits(p.z)) * 1099511628211UL;
                h = (h ^ Bits(v.x)) * 1099511628211UL;
                h = (h ^ Bits(v.y)) * 1099511628211UL;
                h = (h ^ Bits(v.z)) * 1099511628211UL;
                checksum += h;
                // Only bodies faster than 0.01 units per second (squared speed above 0.0001) are
                // listed.
                if (v.sqrMagnitude > 0.0001f && movingBodies.Count < MaxCandidates)
                {
                    // ';' and '|' are the field and body separators, so they are replaced inside
                    // names to keep the row parseable.
                    movingBodies.Add(r.name.Replace(';', '_').Replace('|', '_') + "@" + Vec(p) + "v" + Vec(v));
                }
            }
            // Ordinal sorting gives the same order on every machine and culture.
            movingBodies.Sort(StringComparer.Ordinal);
            int movingCount = movingBodies.Count;
            int enemyCount;
            ulong enemyChecksum = EnemyChecksum(bridge, out enemyCount);
            StringBuilder row = new StringBuilder(256);
            row.Append(tick.ToString(Inv)).Append(';');
            // The "R" format round-trips the float, so tiny timing differences still show in the
            // text.
            row.Append(UnityEngine.Time.time.ToString("R", Inv)).Append(';');
            row.Append(UnityEngine.Time.fixedTime.ToString("R", Inv)).Append(';');
            row.Append(Vec(position)).Append(';');
            row.Append(Vec(velocity)).Append(';');
            row.Append(rigidbodyCount.ToString(Inv)).Append(';');
            // Fixed 16-digit hex, so checksums from two runs line up column for column.
            row.Append(checksum.ToString("X16", Inv)).Append(';');
            row.Append(enemyCount.ToString(Inv)).Append(';');
            row.Append(enemyChecksum.ToString("X16", Inv)).Append(';');
            int move;
            // At most MaxBodies entries, joined with '|'.
            for (move = 0; move < movingCount && move < MaxBodies; move++) {
                if (move > 0) {
                    row.Append('|');
                }
                row.Append(movingBodies[move]);
            }
            _writer.WriteLine(row.ToString());
            _rows++;
            // Also flushes the last row at the cap, because later calls return before writing.
            if (_rows % FlushEveryRows == 0 || _rows >= MaxRows)
            {
                _writer.Flush();
            }
        }

        // Reads the transform, active state and Animator state of up to the
        // first 64 enemies into a checksum, plus the total enemy count.
        // Read-only.
        private static ulong EnemyChecksum(GameBridge bridge, out int count)
        {
            count = 0;
            if (bridge == null)
            {
                return 0UL;
            }
            if (_enemyType == null)
            {
                // Resolved by name through the bridge and cached after the first success.
                _enemyType = bridge.FindType("EnemyIdentifier");
            }
            if (_enemyType == null)
            {
                return 0UL;
            }
            UnityEngine.Object[] all;
            try
            {
                // The true argument includes inactive enemies, so disabled ones are counted and
                // hashed.
                all = UnityEngine.Object.FindObjectsOfType(_enemyType, true);
            }
            catch
            {
                return 0UL;
            }
            // The count covers every enemy found, even though only the first 64 are hashed.
            count = all.Length;
            ulong sum = 0UL;
            int n = Math.Min(all.Length, 64);
            for (int i = 0; i < n; i++)
            {
                UnityEngine.Component comp = all[i] as UnityEngine.Component;
                if (comp == null)
                {
                    continue;
                }
                UnityEngine.Transform t = comp.transform;
                ulong h = 1469598103934665603UL;
                h = (h ^ Bits(t.position.x)) * 1099511628211UL;
                h = (h ^ Bits(t.position.y)) * 1099511628211UL;
                h = (h ^ Bits(t.position.z)) * 1099511628211UL;
                h = (h ^ Bits(t.rotation.x)) * 1099511628211UL;
                h = (h ^ Bits(t.rotation.y)) * 1099511628211UL;
                h = (h ^ Bits(t.rotation.z)) * 1099511628211UL;
                h = (h ^ Bits(t.rotation.w)) * 1099511628211UL;
                // Active state is mixed in so toggling an enemy on or off changes the checksum.
                h = (h ^ (comp.gameObject.activeSelf ? 1UL : 0UL)) * 1099511628211UL;
                UnityEngine.Animator anim = comp.GetComponentInChildren<UnityEngine.Animator>(true);
                // Animator state is read only when there is a controller and at least one layer.
                if (anim != null && anim.runtimeAnimatorController != null && anim.layerCount > 0)
                {
                    UnityEngine.AnimatorStateInfo a = anim.GetCurrentAnimatorStateInfo(0);
                    // Layer 0's state hash and normalized time are added, so animation drift shows
                    // up as a checksum change.
                    h = (h ^ (uint)a.fullPathHash) * 1099511628211UL;
                    h = (h ^ Bits(a.normalizedTime)) * 1099511628211UL;
                }
                sum += h;
            }
            return sum;
        }

        private void Begin()
        {
            // Any previous trace is closed first, so a second tick 0 starts a new file.
            Close();
            try
            {
                // The file goes beside the plugin DLL, named with a timestamp down to the second.
                string dir = Path.GetDirectoryName(typeof(DeterminismTrace).Assembly.Location);
                FilePath = Path.Combine(dir, "determinism_trace_"
                    + DateTime.Now.ToString("yyyyMMdd_HHmmss", Inv) + ".csv");
                // Overwrites any existing file, uses UTF-8 without a BOM and a 64 KiB buffer.
                _writer = new StreamWriter(FilePath, false, new UTF8Encoding(false), 65536);
                _writer.AutoFlush = false;
                _writer.WriteLine("tick;time;fixedTime;playerPos;playerVel;rigidbodies;checksum;enemies;enemyChecksum;movingBodies");
                _rows = 0;
            }
            catch
            {
                // A failed open leaves no writer, so rows are dropped until the next tick 0.
                _writer = null;
            }
        }

        public void Close()
        {
            if (_writer == null)
            {
                return;
            }
            try
            {
                // Dispose flushes the remaining buffered rows; errors are swallowed so Close never
                // throws.
                _writer.Dispose();
            }
            catch
            {
            }
            _writer = null;
        }

        private static ulong Bits(float value)
        {
            // Reinterprets the float's bits, so 0.0f and -0.0f hash differently and no rounding
            // can hide a difference.
            return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
        }

        private static string Vec(Vector3 v)
        {
            // Comma-separated components in round-trip form; they cannot clash with the ';' or '|'
            // separators.
            return v.x.ToString("R", Inv) + "," + v.y.ToString("R", Inv) + "," + v.z.ToString("R", Inv);
        }
    }
}
