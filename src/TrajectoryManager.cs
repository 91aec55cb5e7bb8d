/*
 * Keeps a bounded, tick-ordered list of player snapshots and draws it, along with optimizer
 * overlays, from a static camera post-render hook. Sample adds one snapshot per new tick, dropping
 * any rewound tail and the oldest entries past the cap; SampleAt interpolates between snapshots by
 * game time. Update projects nodes to the screen to find the hovered one, builds its tooltip and
 * starts forward playback on a click. DrawOverlay then shows that tooltip and any short-lived
 * notice through IMGUI. OnCameraPostRender draws the path and the optimizer paths and boxes with
 * one lazily created GL material that every draw shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace UltrakillTAS;

/// Records the run's path while playback is in progress, then draws it as speed-coloured lines in
/// world space. Hovering the cursor over the path shows the motion + game state at that tick;
/// left-clicking plays forward to that tick if it lies ahead of playback. Drawing is done in
/// Camera.onPostRender with a GL line material.
public sealed class TrajectoryManager
{
    /// <summary>
    /// Three-stop speed gradient: SpeedColor blends slow to mid over the first half of the range
    /// and mid to fast over the second half.
    /// </summary>
    private static readonly Color SlowColor = new(0.25f, 1f, 0.35f);
    private static readonly Color MidColor = new(1f, 0.95f, 0.2f);
    private static readonly Color FastColor = new(1f, 0.25f, 0.85f);
    private static readonly Color PlayerBoxColor = new(0.25f, 1f, 0.45f, 0.95f);
    /// <summary>
    /// Pairs of corner indices for the 12 box edges. Each pair differs in exactly one bit, and
    /// BoxCorner maps bit 0, 1 and 2 to the max x, y and z, so each pair is one axis-aligned edge.
    /// </summary>
    private static readonly int[] BoxEdges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
    /// <summary>
    /// Speed at which the gradient reaches FastColor; any higher speed stays clamped at that
    /// colour.
    /// </summary>
    private const float GradientTopSpeed = 120f;
    /// <summary>
    /// Pick radius in screen pixels; it is compared squared (144) against squared cursor distances.
    /// </summary>
    private const float HoverRadiusPx = 12f;
    /// World-space distance between adjacent overdraw line passes.
    private const float ThicknessStep = 0.02f;
    private readonly Plugin _plugin;
    /// <summary>
    /// Nodes are kept in ascending tick order. Sample relies on this when it trims the rewound
    /// tail, and SampleAt's binary search relies on it too.
    /// </summary>
    private readonly List<TrajectoryNode> _nodes = new(4096);
    private Material _material;
    /// <summary>
    /// Last tick recorded, so that repeated Sample calls for the same tick add nothing. It is -1
    /// when nothing has been recorded.
    /// </summary>
    private int _lastSampledTick = -1;
    private int _hoverIndex = -1;
    /// <summary>
    /// World position of the hovered node, cached so the draw pass does not need to re-index the
    /// list.
    /// </summary>
    private Vector3 _hoverWorld;
    private string _tooltip = string.Empty;
    private string _notice = string.Empty;
    /// <summary>
    /// RealTime deadline after which DrawOverlay stops showing _notice.
    /// </summary>
    private float _noticeUntil;
    /// <summary>
    /// Optimizer state is held separately from _nodes, so Clear leaves it intact; only
    /// ClearOptimizer resets it.
    /// </summary>
    private OptimBoxSet _optBoxes;
    private readonly List<Vector3> _optBaseline = new();
    private readonly List<Vector3> _optBest = new();
    private readonly List<Vector3> _optCandidate = new();

    public TrajectoryManager(Plugin plugin)
    {
        _plugin = plugin;
        // Subscribes to a static event, which keeps this instance reachable and drawing until
        // Dispose unsubscribes it.
        Camera.onPostRender += OnCameraPostRender;
    }

    public int Count => _nodes.Count;
    public int HoverIndex => _hoverIndex;
    public TrajectoryNode this[int index] => _nodes[index];

    public void Dispose()
    {
        Camera.onPostRender -= OnCameraPostRender;
        if (_material != null)
            UnityEngine.Object.Destroy(_material);
        _material = null;
    }

    public void Clear()
    {
        // Optimizer paths and boxes are not touched here; call ClearOptimizer for those.
        _nodes.Clear();
        _lastSampledTick = -1;
        _hoverIndex = -1;
    }

    /// Records one node for the tick that just simulated (the player sits at that tick's end position).
    public void Sample(int tick, double time)
    {
        // Returns early when the trajectory is disabled or this tick is already the newest
        // recorded one, so calling this more than once per tick is harmless.
        if (!_plugin.TrajectoryEnabled.Value || tick == _lastSampledTick)
            return;

        GameBridge bridge = _plugin.Bridge;
        Transform player = bridge?.PlayerTransform;
        if (player == null)
            return;

        // A savestate reload or scrub back rewinds ticks: drop the stale tail before recording.
        while (_nodes.Count > 0 && _nodes[_nodes.Count - 1].Tick >= tick)
            _nodes.RemoveAt(_nodes.Count - 1);

        TrajectoryNode node = new()
        {
            Tick = tick,
            Time = time,
            Position = player.position,
            TimeScale = Time.timeScale
        };
        // Each Try* call fills its fields only on success. A failed call leaves the defaults, and
        // the *Known flags let the tooltip show "-" instead of a false "no".
        if (bridge.TryGetPlayerVelocity(out Vector3 velocity))
        {
            node.Velocity = velocity;
            node.Speed = velocity.magnitude;
        }
        if (bridge.TryGetCameraAngles(out float pitch, out float yaw)) { node.Pitch = pitch; node.Yaw = yaw; }
        if (bridge.TryGetMovementState(out bool grounded, out bool sliding, out bool dashing, out _))
        {
            node.Grounded = grounded;
            node.Sliding = sliding;
            node.Dashing = dashing;
        }
        if (bridge.TryGetSlamReady(out bool slamReady)) { node.SlamReady = slamReady; node.SlamKnown = true; }
        if (bridge.TryGetSlamming(out bool slamming)) { node.Slamming = slamming; node.SlamNowKnown = true; }
        if (bridge.TryGetTouchingWall(out bool touchingWall)) { node.TouchingWall = touchingWall; node.WallKnown = true; }
        // The hitbox centre is stored relative to the player position; DrawHoverHitbox adds the
        // node position back.
        if (bridge.TryGetPlayerHitboxBounds(out Vector3 hitboxCenter, out Vector3 hitboxSize))
        {
            node.HitboxSize = hitboxSize;
            node.HitboxCenter = hitboxCenter;
            node.HasHitbox = true;
        }
        if (bridge.TryGetHealth(out float health, out float hardDamage)) { node.Health = health; node.HardDamage = hardDamage; }
        if (bridge.TryGetStamina(out float stamina)) node.Stamina = stamina;
        node.WeaponSlot = bridge.GunSlot;

        // Held actions: the framebulk line the tick belongs to (held in its entirety, not just this tick).
        TasScript script = _plugin.Engine?.Script;
        if (script != null)
        {
            TickLocation location = script.Locate(tick);
            // Out-of-range or invalid locations leave Held at its default, which the tooltip
            // prints as "-".
            if (location.Valid && location.LineIndex < script.Lines.Count)
                node.Held = script.Lines[location.LineIndex].Buttons;
        }

        _nodes.Add(node);
        _lastSampledTick = tick;

        // The cap never goes below 1000. Example: with a cap of 1000 and 1001 nodes, the single
        // oldest node is removed from the front.
        int max = Mathf.Max(1000, _plugin.TrajectoryMaxNodes.Value);
        if (_nodes.Count > max)
        {
            int extra = _nodes.Count - max;
            _nodes.RemoveRange(0, extra);
        }
    }

    /// Interpolated run state at an arbitrary game-time, for the replay camera's trajectory track.
    public bool SampleAt(double time, out Vector3 position, out float pitch, out float yaw)
    {
        // Outputs are zeroed first, so a false return still leaves defined values.
        position = Vector3.zero;
        pitch = 0f;
        yaw = 0f;
        if (_nodes.Count == 0)
            return false;

        // Times before the first node or after the last clamp to that end node instead of
        // extrapolating.
        if (time <= _nodes[0].Time)
        {
            TrajectoryNode first = _nodes[0];
            position = first.Position;
            pitch = first.Pitch;
            yaw = first.Yaw;
            return true;
        }
        int last = _nodes.Count - 1;
        if (time >= _nodes[last].Time)
        {
            TrajectoryNode tail = _nodes[last];
            position = tail.Position;
            pitch = tail.Pitch;
            yaw = tail.Yaw;
            return true;
        }

        // Binary search that keeps nodes[lo].Time <= time < nodes[hi].Time. It assumes Time does
        // not decrease along the list.
        int lo = 0;
        int hi = last;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_nodes[mid].Time <= time)
                lo = mid;
            else
                hi = mid;
        }
        TrajectoryNode a = _nodes[lo];
        TrajectoryNode b = _nodes[hi];
        double span = b.Time - a.Time;
        // Example: a.Time 1.0, b.Time 1.1, time 1.025 gives t = 0.25. A zero or negative span
        // snaps to node a rather than dividing by zero.
        float t = span <= 0d ? 0f : (float)((time - a.Time) / span);
        position = Vector3.Lerp(a.Position, b.Position, t);
        // LerpAngle takes the short way around, so a yaw going from 350 to 10 passes through 0
        // instead of sweeping back through 180.
        pitch = Mathf.LerpAngle(a.Pitch, b.Pitch, t);
        yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, t);
        return true;
    }

    private bool ShouldDraw()
    {
        if (!_plugin.TrajectoryEnabled.Value)
            return false;

        // The stored mode is clamped to 0..2 before the cast. Any mode other than Always and
        // FreecamOnly hides the path.
        switch ((TrajectoryVisibility)Mathf.Clamp(_plugin.TrajectoryVisibilityMode.Value, 0, 2))
        {
            case TrajectoryVisibility.Always: return true;
            case TrajectoryVisibility.FreecamOnly: return _plugin.FreecamActive;
            default: return false;
        }
    }

    /// Hover picking; only runs while the workspace cursor is free and the path is shown.
    public void Update(bool cursorFree)
    {
        // The hover index is reset on every call, so it only stays set while the cursor is
        // actually over the path.
        _hoverIndex = -1;
        if (!cursorFree || !ShouldDraw() || _nodes.Count == 0)
            return;

        Camera camera = Camera.main;
        if (camera == null)
            return;

        Vector2 mouse = Input.mousePosition;
        float bestSq = HoverRadiusPx * HoverRadiusPx;
        int best = -1;

        // First pass: the nearest node within the pick radius, skipping nodes projected behind the
        // camera.
        for (int i = 0; i < _nodes.Count; i++)
        {
            Vector3 screen = camera.WorldToScreenPoint(_nodes[i].Position);
            if (screen.z <= 0f)
                continue; // behind the camera
            float dsq = (mouse - new Vector2(screen.x, screen.y)).sqrMagnitude;
            if (dsq < bestSq) { bestSq = dsq; best = i; }
        }

        // Long segments between far-apart nodes would otherwise be unpickable, so fall back to the
        // nearest node of a segment the cursor is actually over.
        if (best < 0 && TryFindNearestOnSegment(camera, mouse, out int segment, out float t))
            best = t < 0.5f ? segment - 1 : segment;

        if (best >= 0)
        {
            _hoverIndex = best;
            _hoverWorld = _nodes[best].Position;
            _tooltip = BuildTooltip(_nodes[best]);
            // A click only acts on a node that is already hovered in this same call.
            if (Input.GetMouseButtonDown(0))
                ScrubTo(_nodes[best]);
        }
    }

    /// Nearest point on any drawn segment to the cursor, in pixels. Segments are split at the draw
    /// plane so one behind the camera still hovers along its visible part. segment is the second
    /// node's index; t is 0 at the first node, 1 at the second.
    private bool TryFindNearestOnSegment(Camera camera, Vector2 mouse, out int segment, out float t)
    {
        segment = -1;
        t = 0f;
        float bestSq = HoverRadiusPx * HoverRadiusPx;

        // Camera-depth cutoff at which segments are clipped, slightly in front of the camera.
        const float drawPlane = 0.01f;
        Vector3 previous = camera.WorldToScreenPoint(_nodes[0].Position);
        for (int i = 1; i < _nodes.Count; i++)
        {
            Vector3 current = camera.WorldToScreenPoint(_nodes[i].Position);
            Vector3 a = previous;
            Vector3 b = current;
            previous = current;

            float t0 = 0f;
            float t1 = 1f;
            if (a.z <= drawPlane && b.z <= drawPlane)
                continue;
            // Clips the part behind the plane. Example: a.z = -0.99 and b.z = 1.01 give t0 = (0.01
            // + 0.99) / 2.0 = 0.5, so only the second half is tested.
            if (a.z <= drawPlane)
                t0 = (drawPlane - a.z) / (b.z - a.z);
            else if (b.z <= drawPlane)
                t1 = (drawPlane - a.z) / (b.z - a.z);

            Vector2 pa = Vector2.Lerp(new Vector2(a.x, a.y), new Vector2(b.x, b.y), t0);
            Vector2 pb = Vector2.Lerp(new Vector2(a.x, a.y), new Vector2(b.x, b.y), t1);
            Vector2 direction = pb - pa;
            float lengthSq = direction.sqrMagnitude;
            // u is the projection of the cursor onto the visible piece, clamped to its ends. A
            // piece shorter than about a thousandth of a pixel is treated as a single point.
            float u = lengthSq > 1e-6f ? Mathf.Clamp01(Vector2.Dot(mouse - pa, direction) / lengthSq) : 0f;
            // Squared distance to the closest point on the visible part of the segment.
            float dsq = (mouse - (pa + direction * u)).sqrMagnitude;
            if (dsq < bestSq)
            {
                bestSq = dsq;
                segment = i;
                // Maps u on the clipped piece back to a parameter on the whole segment, so the
                // caller's 0.5 threshold refers to the full segment.
                t = t0 + (t1 - t0) * u;
            }
        }

        return segment >= 0;
    }

    private void ScrubTo(TrajectoryNode node)
    {
        TasEngine engine = _plugin.Engine;
        if (engine == null || engine.Script == null)
            return;

        // Only forward scrubbing is possible here. A node at or before the current tick just
        // produces a notice asking for a savestate load.
        if (node.Tick > engine.CurrentTick)
        {
            engine.PlayToTick(node.Tick);
            Notice("Scrubbing to tick " + node.Tick + ".");
            return;
        }

        Notice("Tick " + node.Tick + " is behind playback. Load a savestate at or before it, then click again.");
    }

    private void Notice(string text)
    {
        _notice = text;
        // Notices use real time, so they expire on schedule even when the game time scale is
        // slowed or paused.
        _noticeUntil = TimeController.RealTime + 3f;
    }

    private void OnCameraPostRender(Camera camera)
    {
        // The event fires for every camera; drawing is limited to the main one so the overlay is
        // not drawn once per camera.
        if (camera == null || camera != Camera.main)
            return;

        // The gizmo export runs its own Camera.main render mid-export; a wireframe through the
        // capture would survive frame deduplication and bake into the video.
        if (_plugin.Video != null && _plugin.Video.Rendering)
            return;

        // The trajectory and optimizer boxes are drawn independently: the optimizer's axis overlay must
        // keep working with the trajectory hidden.
        if (_nodes.Count >= 2 && ShouldDraw())
            DrawMainPath(camera);
        DrawOptimizerOverlay(camera);
    }

    private void DrawMainPath(Camera camera)
    {
        EnsureMaterial();

        // Settings are re-read and clamped on every draw: opacity 0..1, thickness 1..6 passes, and
        // a marker interval where 0 turns markers off.
        float a = Mathf.Clamp01(_plugin.TrajectoryOpacity.Value);
        int thickness = Mathf.Clamp(Mathf.RoundToInt(_plugin.TrajectoryThickness.Value), 1, 6);
        bool gradient = _plugin.TrajectoryGradient.Value;
        Color fixedColour = ParseColor(_plugin.TrajectoryColor.Value, new Color(0.25f, 1f, 0.35f));
        int markerEvery = Mathf.Max(0, _plugin.TrajectoryMarkerEvery.Value);

        _material.SetPass(0);
        GL.PushMatrix();
        // An identity model matrix means vertices are given directly in world space.
        GL.MultMatrix(Matrix4x4.identity);

        Vector3 right = camera.transform.right;
        for (int pass = 0; pass < thickness; pass++)
        {
            // Passes are centred on the path along the camera's right axis. Example: thickness 3
            // gives offsets -0.02, 0 and +0.02.
            float offset = (pass - (thickness - 1) * 0.5f) * ThicknessStep;
            GL.Begin(GL.LINES);
            for (int i = 1; i < _nodes.Count; i++)
            {
                TrajectoryNode prev = _nodes[i - 1];
                TrajectoryNode node = _nodes[i];
                // Each segment takes its colour from its end node's speed.
                GL.Color(gradient ? SpeedColor(node.Speed, a) : WithAlpha(fixedColour, a));
                GL.Vertex(prev.Position + right * offset);
                GL.Vertex(node.Position + right * offset);
            }
            GL.End();
        }

        if (markerEvery > 0)
        {
            GL.Begin(GL.LINES);
            for (int i = 0; i < _nodes.Count; i += markerEvery)
            {
                TrajectoryNode node = _nodes[i];
                GL.Color(WithAlpha(fixedColour, a));
                // A small cross, one vertical line and one horizontal line, at every
                // markerEvery-th node, starting with the first node.
                GL.Vertex(node.Position + Vector3.up * 0.06f);
                GL.Vertex(node.Position - Vector3.up * 0.06f);
                GL.Vertex(node.Position + right * 0.06f);
                GL.Vertex(node.Position - right * 0.06f);
            }
            GL.End();
        }

        if (_hoverIndex >= 0 && _hoverIndex < _nodes.Count)
        {
            GL.Begin(GL.LINES);
            // The hover marker is always opaque white and larger than the step markers, whatever
            // the path opacity setting.
            GL.Color(Color.white);
            Vector3 marker = _hoverWorld;
            GL.Vertex(marker + Vector3.up * 0.25f);
            GL.Vertex(marker - Vector3.up * 0.25f);
            GL.Vertex(marker + right * 0.25f);
            GL.Vertex(marker - right * 0.25f);
            GL.End();

            if (_plugin.TrajectoryHoverHitbox.Value)
                DrawHoverHitbox();
        }

        GL.PopMatrix();
    }

    /// Optimizer score paths and optimizer-created boxes. They are drawn independently: the axis
    /// overlay stays up with the trajectory hidden, and a boxes-only preview outside the optimizer
    /// still draws boxes without a line.
    public void SetOptimizerPaths(IList<Vector3> baseline, IList<Vector3> best, IList<Vector3> candidate)
    {
        // The points are copied, so the caller can reuse or change its lists afterward. A null
        // list clears that path.
        CopyInto(_optBaseline, baseline);
        CopyInto(_optBest, best);
        CopyInto(_optCandidate, candidate);
    }

    public void SetOptimizerBoxes(OptimBoxSet boxes)
    {
        _optBoxes = boxes;
    }

    public void ClearOptimizer()
    {
        _optBaseline.Clear();
        _optBest.Clear();
        _optCandidate.Clear();
        _optBoxes = null;
    }

    private static void CopyInto(List<Vector3> target, IList<Vector3> source)
    {
        target.Clear();
        if (source != null)
            target.AddRange(source);
    }

    private void DrawOptimizerOverlay(Camera camera)
    {
        // Paths need at least two points to form a line. Hidden trajectory settings do not gate
        // this overlay.
        bool hasPaths = _optBaseline.Count >= 2 || _optBest.Count >= 2 || _optCandidate.Count >= 2;
        bool hasBoxes = _optBoxes != null && _optBoxes.Boxes.Count > 0;
        if (!hasPaths && !hasBoxes)
            return;

        EnsureMaterial();
        _material.SetPass(0);
        GL.PushMatrix();
        GL.MultMatrix(Matrix4x4.identity);

        DrawPolyline(_optBaseline, OptBaselineColor);
        DrawPolyline(_optBest, OptBestColor);
        DrawPolyline(_optCandidate, OptCandidateColor);
        if (hasBoxes)
        {
            foreach (OptimBox box in _optBoxes.Boxes)
            {
                // Disabled boxes are kept in the set but not drawn.
                if (box.Enabled)
                    DrawBoxWire(box, BoxColor(box.Kind));
            }
        }

        GL.PopMatrix();
    }

    private static void DrawPolyline(List<Vector3> points, Color color)
    {
        if (points.Count < 2)
            return;
        GL.Begin(GL.LINES);
        GL.Color(color);
        for (int i = 1; i < points.Count; i++)
        {
            GL.Vertex(points[i - 1]);
            GL.Vertex(points[i]);
        }
        GL.End();
    }

    private static Color BoxColor(OptimBoxKind kind)
    {
        switch (kind)
        {
            case OptimBoxKind.Goal: return new Color(0.2f, 1f, 0.2f, 0.9f);
            case OptimBoxKind.KeepOut: return new Color(1f, 0.2f, 0.2f, 0.9f);
            default: return new Color(1f, 0.95f, 0.2f, 0.9f);
        }
    }

    private static readonly int[] OptBoxEdges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };

    private static void DrawBoxWire(OptimBox box, Color color)
    {
        Vector3 min = box.Min;
        Vector3 max = box.Max;
        // Corner i takes max on an axis when that axis's bit (x = 1, y = 2, z = 4) is set.
        // OptBoxEdges then joins the 12 corner pairs that differ in one bit.
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        GL.Begin(GL.LINES);
        GL.Color(color);
        for (int i = 0; i < 12; i++)
        {
            GL.Vertex(corners[OptBoxEdges[i * 2]]);
            GL.Vertex(corners[OptBoxEdges[i * 2 + 1]]);
        }
        GL.End();
    }

    private void DrawHoverHitbox()
    {
        if (_hoverIndex < 0 || _hoverIndex >= _nodes.Count)
            return;
        TrajectoryNode node = _nodes[_hoverIndex];
        if (!node.HasHitbox)
            return;

        // Always drawn through the level geometry: the hitbox shows exactly where the cursor sits
        // relative to walls, free or not.
        EnsureMaterial();
        // The material is shared, so depth testing is switched off only for this box and restored
        // below. SetPass has to come after SetInt for the change to apply to these lines.
        _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        _material.SetPass(0);

        Vector3 center = node.Position + node.HitboxCenter;
        Vector3 half = node.HitboxSize * 0.5f;
        Vector3 min = center - half;
        Vector3 max = center + half;
        GL.Begin(GL.LINES);
        GL.Color(PlayerBoxColor);
        for (int i = 0; i < BoxEdges.Length; i += 2)
        {
            GL.Vertex(BoxCorner(min, max, BoxEdges[i]));
            GL.Vertex(BoxCorner(min, max, BoxEdges[i + 1]));
        }
        GL.End();

        // Restores depth testing so later path and overlay draws are hidden behind geometry again.
        _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
    }

    private static Vector3 BoxCorner(Vector3 min, Vector3 max, int index)
    {
        return new Vector3((index & 1) != 0 ? max.x : min.x,
            (index & 2) != 0 ? max.y : min.y,
            (index & 4) != 0 ? max.z : min.z);
    }

    /// IMGUI tooltip labels, called from Plugin.OnGUI.
    public void DrawOverlay()
    {
        // Shown only while a node is hovered and the path is visible, so a hidden path never
        // leaves a stale tooltip.
        if (_hoverIndex >= 0 && _tooltip.Length > 0 && ShouldDraw())
        {
            Vector2 mouse = Input.mousePosition;
            float x = mouse.x + 16f;
            // IMGUI's y axis runs top-down while mouse y runs bottom-up, so it is flipped. The box
            // sits 16 px right of and 8 px below the cursor.
            float y = Screen.height - mouse.y + 8f;
            int lines = 1;
            for (int i = 0; i < _tooltip.Length; i++)
                if (_tooltip[i] == '\n')
                    lines++;
            // Height grows with the text: 18 px per line plus 10 px of padding. Example: 8 lines
            // give 154 px.
            Rect box = new(x, y, 300f, lines * 18f + 10f);
            if (box.xMax > Screen.width)
                box.x = mouse.x - 16f - box.width;
            GUI.Box(box, _tooltip);
        }

        if (_notice.Length > 0 && TimeController.RealTime < _noticeUntil)
            GUI.Label(new Rect(16f, Screen.height - 48f, Screen.width - 32f, 24f), _notice);
    }

    private string BuildTooltip(TrajectoryNode node)
    {
        StringBuilder builder = new(256);
        builder.Append("Tick ").Append(node.Tick);
        // Invariant culture keeps the decimal point as '.' whatever the system locale is.
        builder.Append("  t=").Append(node.Time.ToString("F4", CultureInfo.InvariantCulture)).Append("s");
        builder.Append("  timescale ").Append(node.TimeScale.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');

        string bulkFrame = DescribeBulkFrame(node.Tick);
        if (bulkFrame.Length > 0)
            builder.Append(bulkFrame).Append('\n');

        builder.Append("Speed ").Append(node.Speed.ToString("F2", CultureInfo.InvariantCulture)).Append(" hu/s\n");
        builder.Append("Vel ")
            .Append(node.Velocity.x.ToString("F2", CultureInfo.InvariantCulture)).Append(", ")
            .Append(node.Velocity.y.ToString("F2", CultureInfo.InvariantCulture)).Append(", ")
            .Append(node.Velocity.z.ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("Pitch ").Append(node.Pitch.ToString("F2", CultureInfo.InvariantCulture))
            .Append("  Yaw ").Append(node.Yaw.ToString("F2", CultureInfo.InvariantCulture)).Append('\n');

        builder.Append("Ground ").Append(node.Grounded ? "yes" : "no")
            .Append("  Slide ").Append(node.Sliding ? "yes" : "no")
            .Append("  Dash ").Append(node.Dashing ? "yes" : "no").Append('\n');
        // Flags whose query failed at sampling time print "-" instead of yes or no.
        builder.Append("Slam now ").Append(node.SlamNowKnown ? (node.Slamming ? "yes" : "no") : "-")
            .Append("  can slam ").Append(node.SlamKnown ? (node.SlamReady ? "yes" : "no") : "-")
            .Append("  Wall ").Append(node.WallKnown ? (node.TouchingWall ? "yes" : "no") : "-").Append('\n');
        builder.Append("HP ").Append(node.Health.ToString("F0", CultureInfo.InvariantCulture))
            .Append("  Hard ").Append(node.HardDamage.ToString("F0", CultureInfo.InvariantCulture))
            .Append("  Stamina ").Append(node.Stamina.ToString("F1", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("Held ").Append(node.Held == TasButtons.None ? "-" : TasInputColumns.FormatActions(node.Held))
            .Append("  Weapon slot ").Append(node.WeaponSlot);
        return builder.ToString();
    }

    /// Which line of the framebulk a tick belongs to and where within that line it falls.
    private string DescribeBulkFrame(int tick)
    {
        TasEngine engine = _plugin.Engine;
        TasScript script = engine?.Script;
        if (script == null || script.Lines.Count == 0)
            return string.Empty;

        TickLocation location = script.Locate(tick);
        if (!location.Valid || location.LineIndex < 0 || location.LineIndex >= script.Lines.Count)
            return string.Empty;

        TasFrameLine line = script.Lines[location.LineIndex];
        // A line count below 1 is treated as 1 so the "frame x / y" text stays sensible.
        int length = line.Count < 1 ? 1 : line.Count;
        int within = Mathf.Clamp(location.TickWithinLine + 1, 1, length);
        return "Framebulk line " + (location.LineIndex + 1) + ": frame " + within + " / " + length;
    }

    private void EnsureMaterial()
    {
        // Created once on first draw and reused by the path, the optimizer overlay and the hitbox
        // draw.
        if (_material != null)
            return;
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        _material = new Material(shader);
        // Alpha blending without culling or depth writes, so translucent lines blend over the
        // scene and never hide each other.
        _material.hideFlags = HideFlags.HideAndDontSave;
        _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        _material.SetInt("_ZWrite", 0);
        // 4 = LessEqual (depth-tested): the path disappears behind geometry.
        _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
    }

    private static Color SpeedColor(float speed, float opacity)
    {
        // Example: speed 30 gives t = 0.25, halfway from slow to mid. Speed 90 gives t = 0.75,
        // halfway from mid to fast.
        float t = Mathf.Clamp01(speed / GradientTopSpeed);
        Color color = t < 0.5f
            ? Color.Lerp(SlowColor, MidColor, t * 2f)
            : Color.Lerp(MidColor, FastColor, (t - 0.5f) * 2f);
        return WithAlpha(color, opacity);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static Color ParseColor(string text, Color fallback)
    {
        if (string.IsNullOrEmpty(text))
            return fallback;
        // Every leading '#' is removed, and exactly six hex digits must remain. Anything else
        // falls back to the default colour.
        string hex = text.TrimStart('#');
        if (hex.Length != 6)
            return fallback;
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return fallback;
        // Example: "#FF8000" gives r = 1, g = 128 / 255 (about 0.50) and b = 0. Alpha is always 1
        // here and is replaced by the opacity setting later.
        return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);
    }

    /// <summary>
    /// Optimizer path colours: a bright white baseline and a cyan best path, with the candidate in
    /// a darker teal so it stands apart from both.
    /// </summary>
    private static readonly Color OptBaselineColor = new Color(1f, 1f, 1f, 0.85f);
    private static readonly Color OptBestColor = new Color(0.2f, 1f, 0.95f, 0.95f);
    private static readonly Color OptCandidateColor = new Color(0f, 0.45f, 0.45f, 0.9f);
}
