/*
 * Builds per-coin trails from sampled ticks and draws them over the main camera image. Sample runs
 * once per tick: it reads every coin from the GameBridge, appends its position to the CoinPath
 * with the same Id, and latches that trail's flags. Trails whose coin was missing from that scan
 * are then marked closed. OnCameraPostRender, hooked in the constructor and unhooked by Dispose,
 * reads the same _paths list. It draws trail lines, event crosses, dashed target lines and
 * live-coin markers with a material created on first use. Trail and point counts are capped, and a
 * backward seek trims points past the new tick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillTAS
{
    // The in-game path overlay: one trail per coin, drawn into the world after
    // every Camera.main render with GL immediate mode.
    //
    // A trail records whether its coin was punched (power above 1 or a
    // "NewCoin" clone), shot, shot by an enemy, or heading for a target. The
    // overlay is cosmetic only and never writes any TAS input.
    public sealed class CoinPath
    {
        /// <summary>
        /// Matches GameBridge.CoinInfo.Id; Find locates a trail by comparing this value.
        /// </summary>
        public int Id;
        /// <summary>
        /// Set when the coin is missing from a scan, and cleared again if a coin with the same Id
        /// reappears.
        /// </summary>
        public bool Closed;
        /// <summary>
        /// This and the other flags below only ever change from false to true; a backward seek
        /// trims points but leaves the flags set.
        /// </summary>
        public bool Punched;
        public bool Shot;
        public bool ShotByEnemy;
        public bool Targeting;
        // Fixed positions captured at sample time.
        public Vector3 EventPoint;
        /// <summary>
        /// EventPoint is meaningful only while this is true, and it is set at most once per trail.
        /// </summary>
        public bool HasEventPoint;
        public Vector3 TargetPoint;
        public bool HasTargetPoint;
        /// <summary>
        /// -1 means the trail was never sampled; a later sample with a smaller tick counts as a
        /// rewind.
        /// </summary>
        public int LastTick = -1;
        /// <summary>
        /// Sample keeps these points in ascending tick order, which FirstPointAfter relies on.
        /// </summary>
        public readonly List<CoinPathPoint> Points = new List<CoinPathPoint>(512);
    }

    public sealed class CoinPathManager
    {
        // Trimming prefers closed trails, so a long flight keeps its live tail.
        private const int MaxTrails = 256;
        /// <summary>
        /// When exceeded, points are dropped from the front, so a long trail keeps its most recent
        /// 8000 samples.
        /// </summary>
        private const int MaxPointsPerTrail = 8000;
        // Thickness is parallel copies of each segment along the camera's right
        // vector, since GL.LINES has no line width.
        private const float ThicknessStep = 0.02f;
        /// <summary>
        /// Dash and gap have the same length, so Dashed advances 1.2 units per dash.
        /// </summary>
        private const float DashLength = 0.6f;

        // Trail of a coin in plain flight.
        private static readonly Color FlightColor = new Color(1f, 0.83f, 0.25f);
        // Trail of a punched coin.
        private static readonly Color PunchedColor = new Color(0.35f, 1f, 0.5f);
        // Trail and event cross of a shot coin.
        private static readonly Color ShotColor = new Color(0.3f, 0.8f, 1f);
        // Trail and event cross of a coin shot by an enemy.
        private static readonly Color EnemyShotColor = new Color(1f, 0.35f, 0.35f);
        // Trail of a targeting coin and every target line.
        private static readonly Color TargetColor = new Color(1f, 0.3f, 0.85f);

        /// <summary>
        /// Source of the settings, the GameBridge, the video and recording state and the engine
        /// consulted here.
        /// </summary>
        private readonly Plugin _plugin;
        /// <summary>
        /// Created by EnsureMaterial on the first draw and destroyed in Dispose.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Insertion order doubles as age order for TrimTrails.
        /// </summary>
        private readonly List<CoinPath> _paths = new List<CoinPath>(64);
        // Reused buffers.
        private readonly List<GameBridge.CoinInfo> _coins = new List<GameBridge.CoinInfo>(16);
        /// <summary>
        /// Ids seen in the current scan, used afterwards to close trails whose coin is gone.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Repeated calls for the same tick are skipped; Clear resets this to -1 so the next sample
        /// always runs.
        /// </summary>
        private int _lastSampledTick = -1;

        public CoinPathManager(Plugin plugin)
        {
            _plugin = plugin;
            // Camera.onPostRender is a static event, so the handler stays registered until Dispose
            // removes it.
            Camera.onPostRender += OnCameraPostRender;
        }

        public void Dispose()
        {
            Camera.onPostRender -= OnCameraPostRender;
            if (_material != null)
            {
                Object.Destroy(_material);
            }
            _material = null;
        }

        public int Count
        {
            get { return _paths.Count; }
        }

        public IList<CoinPath> Paths
        {
            get { return _paths; }
        }

        /// <summary>
        /// Drops every trail but keeps the material and the render hook.
        /// </summary>
        public void Clear()
        {
            _paths.Clear();
            _lastSampledTick = -1;
        }

        public void Sample(int tick)
        {
            // While disabled nothing is recorded, so the trails show a gap for that stretch.
            if (_plugin.CoinPathEnabled == null || !_plugin.CoinPathEnabled.Value)
            {
                return;
            }
            if (tick == _lastSampledTick)
            {
                return;
            }
            GameBridge bridge = _plugin.Bridge;
            if (bridge == null)
            {
                return;
            }
            // Set only after the bridge check, so a tick skipped for lack of a bridge can be
            // sampled again.
            _lastSampledTick = tick;

            // The loop runs to the returned count and does not use _coins.Count.
            int count = bridge.CollectCoins(_coins);
            _seen.Clear();
            for (int i = 0; i < count; i++)
            {
                GameBridge.CoinInfo coin = _coins[i];
                _seen.Add(coin.Id);
                CoinPath path = Find(coin.Id);
                if (path == null)
                {
                    path = new CoinPath { Id = coin.Id };
                    _paths.Add(path);
                    // The new trail is open and last in the list, so trimming never removes it.
                    TrimTrails();
                }

                // A seek rewound past this coin's trail: drop the stale tail
                // before extending.
                if (path.LastTick >= 0 && tick < path.LastTick)
                {
                    // Example: with points at ticks 10-20 and a sample at 14, ticks 15-20 are
                    // removed. The point at 14 stays, and the next check then skips adding it
                    // again.
                    int firstAfter = FirstPointAfter(path, tick);
                    if (firstAfter < path.Points.Count)
                    {
                        path.Points.RemoveRange(firstAfter, path.Points.Count - firstAfter);
                    }
                }

                // Adds at most one point per tick, even if the coin is sampled again at the same
                // tick.
                if (path.Points.Count == 0 || path.Points[path.Points.Count - 1].Tick != tick)
                {
                    path.Points.Add(new CoinPathPoint { Tick = tick, Position = coin.Position });
                    if (path.Points.Count > MaxPointsPerTrail)
                    {
                        // Removes the oldest points from the front of the trail.
                        path.Points.RemoveRange(0, path.Points.Count - MaxPointsPerTrail);
                    }
                }
                path.LastTick = tick;
                // Reopens a trail that a previous scan had closed.
                path.Closed = false;
                if (coin.Power > 1.0f || coin.Name.StartsWith("NewCoin", System.StringComparison.OrdinalIgnoreCase))
                {
                    path.Punched = true;
                }
                if (coin.Shot)
                {
                    path.Shot = true;
                }
                if (coin.ShotByEnemy)
                {
                    path.ShotByEnemy = true;
                }
                // The target point is overwritten on each sample where the coin reports one, so
                // the trail follows the latest target.
                if (coin.HasTargetPoint)
                {
                    path.Targeting = true;
                    path.TargetPoint = coin.TargetPoint;
                    path.HasTargetPoint = true;
                }
                // First hit wins.
                if (!path.HasEventPoint)
                {
                    // Marks the coin's position at the first tick it is reported shot.
                    if (coin.Shot || coin.ShotByEnemy)
                    {
                        path.EventPoint = coin.Position;
                        path.HasEventPoint = true;
                        Vector3 target;
                        // Only when the coin reported no target itself does the enemy nearest the
                        // hit point stand in as the target.
                        if (!path.HasTargetPoint && TryFindEnemy(path.EventPoint, out target))
                        {
                            path.Targeting = true;
                            path.TargetPoint = target;
                            path.HasTargetPoint = true;
                        }
                    }
                }
            }

            // Coins absent from the scan were destroyed or left the world.
            for (int i = 0; i < _paths.Count; i++)
            {
                CoinPath path = _paths[i];
                // Closing a trail does not remove it; closed trails stay drawn and are the first
                // ones TrimTrails removes.
                if (!path.Closed && !_seen.Contains(path.Id))
                {
                    path.Closed = true;
                }
            }
        }

        // The aim position of the enemy nearest to `origin`, or its transform
        // position when no aim position is known.
        private bool TryFindEnemy(Vector3 origin, out Vector3 point)
        {
            // Zero whenever false is returned.
            point = Vector3.zero;
            GameBridge bridge = _plugin.Bridge;
            if (bridge == null)
            {
                return false;
            }
            EntityRegistry.Entity enemy;
            float distance;
            // Looks up the nearest entity in the "enemy" category; the distance is not used.
            if (!bridge.Entities.TryFindNearest("enemy", origin, out enemy, out distance) || enemy == null)
            {
                return false;
            }
            // A known aim position is preferred over the transform position.
            if (bridge.Entities.TryGetAimPosition(enemy.Id, out point))
            {
                return true;
            }
            // Without a component there is no transform to fall back on.
            if (enemy.Component == null)
            {
                return false;
            }
            point = enemy.Component.transform.position;
            return true;
        }

        /// <summary>
        /// A linear scan, bounded by the 256-trail cap.
        /// </summary>
        private CoinPath Find(int id)
        {
            for (int i = 0; i < _paths.Count; i++)
            {
                if (_paths[i].Id == id)
                {
                    return _paths[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns Points.Count when no point is later than tick, so the caller's range removal is
        /// then skipped.
        /// </summary>
        private static int FirstPointAfter(CoinPath path, int tick)
        {
            for (int i = 0; i < path.Points.Count; i++)
            {
                if (path.Points[i].Tick > tick)
                {
                    return i;
                }
            }
            return path.Points.Count;
        }

        private void TrimTrails()
        {
            // Each pass removes one trail: the first closed one, or index 0 when every trail is
            // open.
            while (_paths.Count > MaxTrails)
            {
                // Prefer the first closed trail, otherwise the oldest trail.
                int remove = 0;
                for (int i = 0; i < _paths.Count; i++)
                {
                    if (_paths[i].Closed)
                    {
                        remove = i;
                        break;
                    }
                }
                _paths.RemoveAt(remove);
            }
        }

        // Hidden while disabled, while video is rendering, during a clean
        // recording and while the engine suppresses rendering.
        private bool ShouldDraw()
        {
            // Checks are ordered from cheapest to most involved; any one of them hides the whole
            // overlay.
            if (_plugin.CoinPathEnabled == null || !_plugin.CoinPathEnabled.Value)
            {
                return false;
            }
            if (_plugin.Video != null && _plugin.Video.Rendering)
            {
                return false;
            }
            if (_plugin.CleanRecordingActive)
            {
                return false;
            }
            TasEngine engine = _plugin.Engine;
            if (engine != null && engine.RenderSuppressed)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Priority is enemy-shot, then shot, then punched, then targeting, then plain flight.
        /// Example: a coin that was both punched and shot draws as shot.
        /// </summary>
        private static Color ColorFor(CoinPath path, float opacity)
        {
            Color color;
            if (path.ShotByEnemy)
            {
                color = EnemyShotColor;
            }
            else if (path.Shot)
            {
                color = ShotColor;
            }
            else if (path.Punched)
            {
                color = PunchedColor;
            }
            else if (path.Targeting)
            {
                color = TargetColor;
            }
            else
            {
                color = FlightColor;
            }
            // Closed trails fade, so with opacity 0.9 a closed trail gets alpha 0.585.
            color.a = Mathf.Clamp01(path.Closed ? opacity * 0.65f : opacity);
            return color;
        }

        private void OnCameraPostRender(Camera camera)
        {
            // Only the main camera draws; every other camera's post-render returns here.
            if (camera == null || camera != Camera.main || _paths.Count == 0 || !ShouldDraw())
            {
                return;
            }
            // The material must exist before SetPass.
            EnsureMaterial();

            // Missing config entries fall back to opacity 0.9 and thickness 2. Thickness is
            // rounded and held in the range 1 to 6.
            float opacity = Mathf.Clamp01(_plugin.CoinPathOpacity != null ? _plugin.CoinPathOpacity.Value : 0.9f);
            int thickness = Mathf.Clamp(Mathf.RoundToInt(_plugin.CoinPathThickness != null ? _plugin.CoinPathThickness.Value : 2f), 1, 6);
            // Offsets and crosses use the camera's right vector so thickness spreads sideways on
            // screen.
            Vector3 right = camera.transform.right;

            // An identity model matrix makes the points draw at their world positions under the
            // active camera matrices.
            _material.SetPass(0);
            GL.PushMatrix();
            GL.MultMatrix(Matrix4x4.identity);

            // One GL.LINES batch per thickness offset (GL.LINES demands pairs, so
            // each path's consecutive points are submitted as a fresh pair).
            for (int offsetIndex = 0; offsetIndex < thickness; offsetIndex++)
            {
                // Offsets are centred on the trail. Thickness 3 gives -0.02, 0 and +0.02;
                // thickness 2 gives -0.01 and +0.01.
                float offset = (offsetIndex - (thickness - 1) * 0.5f) * ThicknessStep;
                GL.Begin(GL.LINES);
                for (int p = 0; p < _paths.Count; p++)
                {
                    CoinPath path = _paths[p];
                    // A single point cannot form a segment.
                    if (path.Points.Count < 2)
                    {
                        continue;
                    }
                    // The colour is set once per trail and applies to all the vertices that
                    // follow.
                    GL.Color(ColorFor(path, opacity));
                    for (int i = 1; i < path.Points.Count; i++)
                    {
                        GL.Vertex(path.Points[i - 1].Position + right * offset);
                        GL.Vertex(path.Points[i].Position + right * offset);
                    }
                }
                GL.End();
            }

            // Per-coin event crosses and dashed target lines.
            GL.Begin(GL.LINES);
            for (int p = 0; p < _paths.Count; p++)
            {
                CoinPath path = _paths[p];
                if (path.HasEventPoint)
                {
                    // The cross uses full opacity and shows only who fired, not the trail colour.
                    Color eventColor = path.ShotByEnemy ? EnemyShotColor : ShotColor;
                    eventColor.a = opacity;
                    GL.Color(eventColor);
                    Cross(path.EventPoint, right, 0.3f);
                }
                // With a hit recorded, the dashed line runs from the hit point to the target.
                if (path.HasEventPoint && path.HasTargetPoint)
                {
                    Color t = TargetColor;
                    t.a = opacity;
                    GL.Color(t);
                    Dashed(path.EventPoint, path.TargetPoint);
                }
                else if (path.Targeting && path.Points.Count > 0 && path.HasTargetPoint)
                {
                    Color t = TargetColor;
                    t.a = opacity;
                    GL.Color(t);
                    Dashed(path.Points[path.Points.Count - 1].Position, path.TargetPoint);
                }
            }
            GL.End();

            // A cross marks each live coin's current position.
            GL.Begin(GL.LINES);
            for (int p = 0; p < _paths.Count; p++)
            {
                CoinPath path = _paths[p];
                // Closed trails and empty trails get no live marker.
                if (path.Closed || path.Points.Count == 0)
                {
                    continue;
                }
                GL.Color(ColorFor(path, opacity));
                Cross(path.Points[path.Points.Count - 1].Position, right, 0.15f);
            }
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Draws three segments of half-length size, along world up, camera right and world
        /// forward; the caller's GL.LINES batch is still open.
        /// </summary>
        private static void Cross(Vector3 point, Vector3 right, float size)
        {
            GL.Vertex(point + Vector3.up * size);
            GL.Vertex(point - Vector3.up * size);
            GL.Vertex(point + right * size);
            GL.Vertex(point - right * size);
            GL.Vertex(point + Vector3.forward * size);
            GL.Vertex(point - Vector3.forward * size);
        }

        /// <summary>
        /// Example: for a 2.0-unit span there are dashes from 0 to 0.6 and from 1.2 to 1.8, then
        /// the loop stops at 2.4. A final dash is cut at the end point.
        /// </summary>
        private static void Dashed(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Skips spans too short to normalize.
            if (length < 0.0001f)
            {
                return;
            }
            Vector3 direction = delta / length;
            for (float travelled = 0.0f; travelled < length; travelled += DashLength * 2.0f)
            {
                float end = Mathf.Min(travelled + DashLength, length);
                GL.Vertex(from + direction * travelled);
                GL.Vertex(from + direction * end);
            }
        }

        // Alpha blending, no culling, depth test so world geometry occludes the
        // trail, depth write off.
        private void EnsureMaterial()
        {
            // The material is built once and reused for every later frame.
            if (_material != null)
            {
                return;
            }
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            _material = new Material(shader);
            // HideAndDontSave keeps the material out of the scene hierarchy and out of scene
            // saves.
            _material.hideFlags = HideFlags.HideAndDontSave;
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _material.SetInt("_ZWrite", 0);
            // LessEqual draws line pixels at or in front of the scene depth.
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        }
    }
}
