/*
 * Holds a .uktas script as header properties plus a flat list of lines, and parses, edits and
 * serializes it. Parse turns text into Properties and Lines and validates bake markers.
 * EnsureTimeline lazily derives per-line tick and time positions, the active change and look_at
 * per line, checkpoint hashes, no-refresh breaks, bake blocks and the fast-forward tick, and every
 * timeline-backed property calls it first. The editing helpers mark the timeline dirty. Checkpoint
 * and bake hashes are SHA-256 over a canonical header plus coalesced line text, so scripts that
 * differ only in how equal framebulks are split hash alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UltrakillTAS
{
    /// <summary>
    /// An ordered list of framebulks plus the script header: the in-memory form of
    /// a .uktas script file.
    /// </summary>
    public sealed class TasScript
    {
        /// <summary>Minimum accepted frametime, in seconds.</summary>
        public const double MinFrametime = 0.0001;

        /// <summary>Maximum accepted frametime, in seconds.</summary>
        public const double MaxFrametime = 1.0;

        /// <summary>Maximum frames count accepted on a single framebulk line.</summary>
        public const int MaxTicksPerLine = 1000000;

        /// <summary>
        /// Header values. Serialize, the canonical hash header and every frametime lookup read it.
        /// </summary>
        public TasProperties Properties = new TasProperties();
        /// <summary>
        /// Public and mutable. Code that adds, removes or recounts lines directly must call
        /// InvalidateTimeline, because the cached timeline is rebuilt only while marked dirty.
        /// </summary>
        public List<TasFrameLine> Lines = new List<TasFrameLine>();

        /// <summary>Non-fatal issues detected while parsing.</summary>
        public List<string> Warnings = new List<string>();

        /// <summary>File the script was loaded from, for diagnostics only.</summary>
        public string SourceName = string.Empty;

        /// <summary>
        /// Cached results of the last EnsureTimeline pass; read them only through the properties
        /// that rebuild first.
        /// </summary>
        int _totalTicks;
        double _totalTime;
        /// <summary>
        /// Starts dirty so the first lookup builds the timeline.
        /// </summary>
        bool _timelineDirty = true;
        /// <summary>
        /// Per-line arrays indexed like Lines and reallocated together on each rebuild. A line's
        /// end tick equals its start tick when the line takes no ticks.
        /// </summary>
        int[] _lineStartTicks = new int[0];
        int[] _lineEndTicks = new int[0];
        double[] _lineStartTimes = new double[0];
        TasChange[] _yawChangeAtLine = new TasChange[0];
        TasChange[] _pitchChangeAtLine = new TasChange[0];
        TasFrameLine[] _lookAtAtLine = new TasFrameLine[0];
        /// <summary>
        /// -1 means the script has no ff marker.
        /// </summary>
        int _fastForwardTick = -1;
        /// <summary>
        /// These lists are cleared and refilled in place on each rebuild. The IList handed out by
        /// the properties is always the same object, so a caller holding it sees its contents
        /// change after the next rebuild.
        /// </summary>
        readonly List<int> _noRefreshBreaks = new List<int>();
        readonly List<TasCheckpoint> _checkpoints = new List<TasCheckpoint>();
        readonly List<TasBakeBlock> _bakeBlocks = new List<TasBakeBlock>();

        /// <summary>Total script length in script ticks.</summary>
        public int TotalTicks { get { EnsureTimeline(); return _totalTicks; } }

        /// <summary>
        /// Total game time of the script in seconds, computed with each framebulk's
        /// frametime override (or host_frametime).
        /// </summary>
        public double TotalTime { get { EnsureTimeline(); return _totalTime; } }

        /// <summary>Marks the timeline as stale; it is rebuilt on the next lookup.</summary>
        public void InvalidateTimeline()
        {
            _timelineDirty = true;
        }

        /// <summary>Records a non-fatal warning (at most 200 are kept).</summary>
        public void AddWarning(string warning)
        {
            // Warnings past the 200th are dropped silently.
            if (Warnings.Count < 200) Warnings.Add(warning);
        }

        /// <summary>
        /// Builds the whole timeline in one pass over Lines. Example: counts 3, a change line and 5
        /// give start ticks 0, 3, 3, end ticks 3, 3, 8 and a total of 8.
        /// </summary>
        void EnsureTimeline()
        {
            if (!_timelineDirty) return;
            // The flag is cleared before building, so a timeline lookup made during the rebuild
            // returns the arrays being filled instead of starting another rebuild.
            _timelineDirty = false;

            int lineCount = Lines.Count;
            _lineStartTicks = new int[lineCount];
            _lineEndTicks = new int[lineCount];
            _lineStartTimes = new double[lineCount];
            _yawChangeAtLine = new TasChange[lineCount];
            _pitchChangeAtLine = new TasChange[lineCount];
            _lookAtAtLine = new TasFrameLine[lineCount];

            // Accumulated as long so a sum past int.MaxValue is detected and clamped instead of
            // wrapping negative.
            long totalTicks = 0;
            double totalTime = 0.0;
            TasChange yawChange = null;
            TasChange pitchChange = null;
            TasFrameLine lookAt = null;
            for (int i = 0; i < lineCount; i++)
            {
                TasFrameLine line = Lines[i];
                // Marker lines contribute 0 ticks; the frametime is the line's override or the
                // host frametime.
                int ticks = TicksOf(line);
                double frametime = line.EffectiveFrametime(Properties.HostFrametime);

                // Stored before adding this line's ticks, so a line starts where the previous one
                // ended.
                _lineStartTicks[i] = (int)Math.Min((long)int.MaxValue, totalTicks);
                _lineStartTimes[i] = totalTime;

                // A change line starts a change at its position on the timeline;
                // a later line that writes the angle (or sets a target yaw) ends it.
                if (line.Kind == TasFrameKind.ChangeYaw)
                {
                    // The change records where it starts on the timeline; playback can then
                    // interpolate from StartTick and StartTime toward Final over Seconds.
                    yawChange = new TasChange
                    {
                        IsYaw = true,
                        Final = line.Yaw.Value,
                        Seconds = line.ChangeSeconds,
                        StartTick = _lineStartTicks[i],
                        StartTime = totalTime,
                    };
                }
                else if (line.Kind == TasFrameKind.ChangePitch)
                {
                    pitchChange = new TasChange
                    {
                        IsYaw = false,
                        Final = line.Pitch.Value,
                        Seconds = line.ChangeSeconds,
                        StartTick = _lineStartTicks[i],
                        StartTime = totalTime,
                    };
                }
                else
                {
                    // A line whose yaw is '-' keeps the running change; an absolute or delta yaw,
                    // or a target yaw, ends it. Pitch ends only on a written pitch.
                    if (!line.Yaw.Unchanged || line.HasTargetYaw) yawChange = null;
                    if (!line.Pitch.Unchanged) pitchChange = null;
                }
                _yawChangeAtLine[i] = yawChange;
                _pitchChangeAtLine[i] = pitchChange;

                // 'look_at off' parses with LookAtEnabled false and clears the standing look_at;
                // lines of other kinds carry the previous one forward.
                if (line.Kind == TasFrameKind.LookAt)
                    lookAt = line.LookAtEnabled ? line : null;
                _lookAtAtLine[i] = lookAt;

                // Once clamped, each later line that has ticks overflows again and adds another
                // warning, up to the 200-warning cap, and this repeats on every rebuild.
                totalTicks += ticks;
                if (totalTicks > int.MaxValue)
                {
                    AddWarning("Script exceeds the maximum supported length; timeline was clamped.");
                    totalTicks = int.MaxValue;
                }
                _lineEndTicks[i] = (int)totalTicks;
                // Time keeps accumulating from the unclamped per-line ticks times that line's
                // frametime.
                totalTime += ticks * frametime;
            }

            _totalTicks = (int)Math.Min((long)int.MaxValue, totalTicks);
            _totalTime = totalTime;
            // These builders read _lineStartTicks and _totalTicks directly, so they must run after
            // both are filled.
            BuildCheckpoints();
            BuildNoRefreshBreaks();
            BuildBakeBlocks();

            // The first ff marker is where playback stops fast-forwarding.
            _fastForwardTick = -1;
            // Only the first ff marker counts; later ones are ignored.
            for (int i = 0; i < lineCount; i++)
            {
                if (Lines[i].Kind == TasFrameKind.FastForwardEnd)
                {
                    _fastForwardTick = _lineStartTicks[i];
                    break;
                }
            }
        }

        /// <summary>Script tick of the first fast-forward end marker, or -1 when none.</summary>
        public int FastForwardTick { get { EnsureTimeline(); return _fastForwardTick; } }

        /// <summary>No-refresh break positions, as the tick each runs at, in
        /// script order. A break at or past the end of the script is left out.</summary>
        public IList<int> NoRefreshBreakTicks { get { EnsureTimeline(); return _noRefreshBreaks; } }
        public bool HasNoRefreshBreaks { get { EnsureTimeline(); return _noRefreshBreaks.Count > 0; } }

        /// <summary>First no-refresh break strictly after 'tick', or -1.</summary>
        public int NextNoRefreshBreakTick(int tick)
        {
            // Linear scan over a list already in ascending order, since line start ticks never
            // decrease. Example: breaks 10 and 40, tick 10 gives 40 and tick 40 gives -1.
            EnsureTimeline();
            for (int i = 0; i < _noRefreshBreaks.Count; i++)
                if (_noRefreshBreaks[i] > tick) return _noRefreshBreaks[i];
            return -1;
        }

        /// <summary>
        /// Collects FFF markers (kind NoRefreshBreak) by start tick. Markers at or past the script
        /// end are skipped, and several markers at one tick collapse into one entry; because ticks
        /// ascend, comparing with the last entry suffices.
        /// </summary>
        void BuildNoRefreshBreaks()
        {
            _noRefreshBreaks.Clear();
            for (int i = 0; i < Lines.Count; i++)
            {
                if (Lines[i].Kind != TasFrameKind.NoRefreshBreak) continue;
                int tick = _lineStartTicks[i];
                if (tick >= _totalTicks || tick < 0) continue; // nothing targeted after it
                // Equal ticks are always adjacent, so comparing with the previous entry removes
                // every duplicate.
                if (_noRefreshBreaks.Count > 0 && _noRefreshBreaks[_noRefreshBreaks.Count - 1] == tick) continue;
                _noRefreshBreaks.Add(tick);
            }
        }

        /// <summary>The yaw change active at a line: the most recently started
        /// change, or null once a later line writes yaw or sets a target yaw.</summary>
        public TasChange ActiveYawChange(int lineIndex)
        {
            // An index outside Lines yields null, as for a line with no active change.
            EnsureTimeline();
            if (lineIndex < 0 || lineIndex >= _yawChangeAtLine.Length) return null;
            return _yawChangeAtLine[lineIndex];
        }

        /// <summary>The pitch counterpart of <see cref="ActiveYawChange"/>.</summary>
        public TasChange ActivePitchChange(int lineIndex)
        {
            EnsureTimeline();
            if (lineIndex < 0 || lineIndex >= _pitchChangeAtLine.Length) return null;
            return _pitchChangeAtLine[lineIndex];
        }

        /// <summary>The look_at active at a line: the most recent standing look_at
        /// line, or null while none has been declared (or after 'look_at off').</summary>
        public TasFrameLine ActiveLookAt(int lineIndex)
        {
            EnsureTimeline();
            if (lineIndex < 0 || lineIndex >= _lookAtAtLine.Length) return null;
            return _lookAtAtLine[lineIndex];
        }

        /// <summary>
        /// Save, seed and target_yaw statements are not in this list, so they take one tick each
        /// like framebulks. A change line parses with Count 1 but still takes 0 ticks here. The
        /// 'norefresh' statement parses to the Checkpoint kind.
        /// </summary>
        static int TicksOf(TasFrameLine line)
        {
            // Marker lines (norefresh, change, ff, FFF, look_at, bake and
            // record_video markers) take no script time; every other line runs
            // at least one tick.
            if (line.Kind == TasFrameKind.Checkpoint ||
                line.Kind == TasFrameKind.ChangeYaw ||
                line.Kind == TasFrameKind.ChangePitch ||
                line.Kind == TasFrameKind.FastForwardEnd ||
                line.Kind == TasFrameKind.NoRefreshBreak ||
                line.Kind == TasFrameKind.LookAt ||
                line.Kind == TasFrameKind.BakeStart ||
                line.Kind == TasFrameKind.BakeEnd ||
                line.Kind == TasFrameKind.RecordVideoStart ||
                line.Kind == TasFrameKind.RecordVideoStop)
                return 0;
            // A framebulk with a count below 1 still runs one tick.
            return line.Count < 1 ? 1 : line.Count;
        }

        /// <summary>
        /// First line of the run of zero-tick lines that ends just before
        /// lineIndex (lineIndex itself when there is none). Scans backward only.
        /// </summary>
        public int ZeroTickRunStart(int lineIndex)
        {
            // Example: lines [bulk, ff, look_at, bulk] and lineIndex 3 give 1. A lineIndex past
            // the end is clamped to Count; a negative lineIndex is returned unchanged.
            if (lineIndex > Lines.Count) lineIndex = Lines.Count;
            int start = lineIndex;
            while (start > 0 && TicksOf(Lines[start - 1]) == 0) start--;
            return start;
        }

        /// <summary>Resolves an absolute script tick to its line and tick within the line.</summary>
        public TickLocation Locate(int tick)
        {
            // AbsoluteTick keeps the requested tick, while the lookup below uses the clamped one.
            // An empty script is the only case reported as invalid.
            EnsureTimeline();
            TickLocation loc = new TickLocation();
            loc.AbsoluteTick = tick;

            if (Lines.Count == 0)
            {
                loc.Valid = false;
                return loc;
            }
            if (tick < 0) tick = 0;
            // A tick at or past the end resolves to the last tick, so Locate(TotalTicks) lands
            // inside the final line rather than after it.
            if (tick >= _totalTicks) tick = _totalTicks > 0 ? _totalTicks - 1 : 0;

            int lo = 0;
            int hi = _lineEndTicks.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (tick < _lineEndTicks[mid]) hi = mid;
                else lo = mid + 1;
            }

            TasFrameLine line = Lines[lo];
            int tickWithinLine = tick - _lineStartTicks[lo];
            loc.LineIndex = lo;
            loc.TickWithinLine = tickWithinLine;
            // Time within the line is its start time plus the elapsed ticks times that line's own
            // frametime.
            loc.Time = _lineStartTimes[lo] + tickWithinLine *
                (double)line.EffectiveFrametime(Properties.HostFrametime);
            loc.Valid = true;
            return loc;
        }

        /// <summary>Game time in seconds at the start of a script tick.</summary>
        public double TimeAtTick(int tick)
        {
            // An empty script yields 0 seconds.
            TickLocation loc = Locate(tick);
            return loc.Valid ? loc.Time : 0.0;
        }

        /// <summary>First script tick of a line; -1 for an invalid line index.</summary>
        public int LineStartTick(int lineIndex)
        {
            EnsureTimeline();
            if (lineIndex < 0 || lineIndex >= _lineStartTicks.Length) return -1;
            return _lineStartTicks[lineIndex];
        }

        /// <summary>Frametime the script runs at the given script tick, in seconds.</summary>
        public double FrametimeAtTick(int tick)
        {
            TickLocation loc = Locate(tick);
            // An empty script falls back to the header's host frametime.
            return loc.Valid ? Lines[loc.LineIndex].EffectiveFrametime(Properties.HostFrametime)
                             : Properties.HostFrametime;
        }

        /// <summary>True when the script tick belongs to a framebulk with a frametime override.</summary>
        public bool TickHasFrametimeOverride(int tick)
        {
            TickLocation loc = Locate(tick);
            return loc.Valid && Lines[loc.LineIndex].HasFrametimeOverride;
        }

        // ---- editing ----

        /// <summary>
        /// Merges adjacent lines whose behaviour is equal; a merged line holds at
        /// most MaxTicksPerLine ticks.
        /// </summary>
        public void MergeAdjacent()
        {
            // Only neighbours for which BehaviourEquals holds are merged. The merged count is
            // capped at MaxTicksPerLine.
            for (int i = 1; i < Lines.Count; i++)
            {
                if (Lines[i - 1].BehaviourEquals(Lines[i]))
                {
                    long merged = (long)Lines[i - 1].Count + Lines[i].Count;
                    Lines[i - 1].Count = (int)Math.Min((long)MaxTicksPerLine, merged);
                    Lines.RemoveAt(i);
                    // Stepping back re-checks the merged line against its new neighbour, so a run
                    // of three or more equal lines collapses in one pass.
                    i--;
                }
            }
            InvalidateTimeline();
        }

        /// <summary>
        /// Truncates the script at a script tick, discarding everything after
        /// it. The line containing 'tick' keeps its first tick, shrinking it when
        /// the tick falls inside the line.
        /// </summary>
        public void TruncateAtTick(int tick)
        {
            // Walks lines summing ticks. Example with counts 3 and 5: tick 5 shrinks the second
            // line to 2 ticks; tick 3 removes the second line and everything after; tick 0 removes
            // every line. A tick at or past the end removes nothing.
            if (tick < 0) tick = 0;
            int startTick = 0;
            for (int i = 0; i < Lines.Count; i++)
            {
                TasFrameLine line = Lines[i];
                int ticks = TicksOf(line);
                // Marker lines that start exactly at the cut tick are removed along with the rest.
                if (tick <= startTick)
                {
                    Lines.RemoveRange(i, Lines.Count - i);
                    InvalidateTimeline();
                    return;
                }
                // The cut falls inside this line, which keeps only the ticks before it, and every
                // later line is dropped.
                if (tick < startTick + ticks)
                {
                    line.Count = tick - startTick;
                    if (line.Count < 1) line.Count = 1;
                    if (i + 1 < Lines.Count)
                        Lines.RemoveRange(i + 1, Lines.Count - i - 1);
                    InvalidateTimeline();
                    return;
                }
                startTick += ticks;
            }
            InvalidateTimeline();
        }

        public IList<TasCheckpoint> Checkpoints { get { EnsureTimeline(); return _checkpoints; } }

        /// <summary>Clears resolved look_at entity bindings so the next playback
        /// resolves them again.</summary>
        public void ResetLookAtResolutions()
        {
            // Only lines that aim by name are reset; lines aiming at a point or an entity id keep
            // their fields.
            for (int i = 0; i < Lines.Count; i++)
            {
                var line = Lines[i];
                if (line == null || line.LookAtName.Length == 0) continue;
                line.LookAtResolvedId = 0;
                line.LookAtResolvedName = string.Empty;
                line.LookAtResolvedTick = -1;
                line.LookAtAnnounced = false;
            }
        }

        /// <summary>Checkpoint marker at an exact script tick, or null.</summary>
        public TasCheckpoint CheckpointAt(int tick)
        {
            EnsureTimeline();
            // Exact tick match; when several checkpoints share a tick the first in script order is
            // returned.
            for (int i = 0; i < _checkpoints.Count; i++)
                if (_checkpoints[i].Tick == tick) return _checkpoints[i];
            return null;
        }

        /// <summary>
        /// Recomputes every checkpoint's hash: SHA-256 over the canonical header
        /// plus the coalesced framebulks up to and including the one before the
        /// checkpoint.
        /// </summary>
        void BuildCheckpoints()
        {
            // Scripts without a checkpoint line skip hashing entirely and leave the list empty.
            _checkpoints.Clear();
            if (!HasCheckpointLine()) return;

            // Hash chain over the coalesced header + framebulk descriptions, so
            // it is identical for any script that behaves the same.
            var prefix = new StringBuilder(4096);
            AppendHeaderCanonical(prefix);
            TasFrameLine pendingFramebulk = null;

            for (int i = 0; i < Lines.Count; i++)
            {
                TasFrameLine line = Lines[i];
                // Checkpoints sit at their line's start tick.
                int markerTick = _lineStartTicks[i];

                if (line.Kind == TasFrameKind.Checkpoint)
                {
                    // The hash covers every flushed line plus the still-open pending line, but not
                    // the checkpoint line itself. Example: header H and lines A(3), A(2),
                    // checkpoint hash H followed by A with count 5 and a newline.
                    string canonical = pendingFramebulk == null
                        ? prefix.ToString()
                        : prefix.ToString() + pendingFramebulk.ToPipeLine() + "\n";
                    _checkpoints.Add(new TasCheckpoint
                    {
                        LineIndex = i,
                        Tick = markerTick,
                        Label = line.CheckpointLabel,
                        Hash = HashText(canonical),
                    });
                }
                // ff, FFF, bake and record_video markers never enter the chain. Checkpoint,
                // change, look_at, save, seed and target_yaw lines do, after any hash at that line
                // has been taken.
                if (line.Kind != TasFrameKind.FastForwardEnd &&
                    line.Kind != TasFrameKind.NoRefreshBreak &&
                    line.Kind != TasFrameKind.BakeStart &&
                    line.Kind != TasFrameKind.BakeEnd &&
                    line.Kind != TasFrameKind.RecordVideoStart &&
                    line.Kind != TasFrameKind.RecordVideoStop)
                {
                    // Equal neighbours are summed into one pending line, with the count capped at
                    // MaxTicksPerLine, so splitting a framebulk in two does not change later
                    // hashes.
                    if (pendingFramebulk != null && pendingFramebulk.BehaviourEquals(line))
                    {
                        long merged = (long)pendingFramebulk.Count + line.Count;
                        pendingFramebulk.Count = (int)Math.Min((long)MaxTicksPerLine, merged);
                    }
                    else
                    {
                        if (pendingFramebulk != null)
                        {
                            prefix.Append(pendingFramebulk.ToPipeLine());
                            prefix.Append('\n');
                        }
                        // The pending line is a clone, so summing counts into it never changes the
                        // lines of the script.
                        pendingFramebulk = line.Clone();
                    }
                }
            }
        }

        bool HasCheckpointLine()
        {
            for (int i = 0; i < Lines.Count; i++)
                if (Lines[i].Kind == TasFrameKind.Checkpoint) return true;
            return false;
        }

        /// <summary>Bake blocks recorded by bake_start/bake_end marker pairs, in
        /// script order. Empty when the script has no markers.</summary>
        public IList<TasBakeBlock> BakeBlocks { get { EnsureTimeline(); return _bakeBlocks; } }
        public bool HasBakeBlocks { get { EnsureTimeline(); return _bakeBlocks.Count > 0; } }

        /// <summary>
        /// Enumerates the bake_start/bake_end markers into blocks: the canonical
        /// header text is prepended exactly like checkpoint prefixes, so the blocks
        /// of the same script share one header. Malformed or empty blocks are
        /// skipped with a warning (non-fatal).
        /// </summary>
        void BuildBakeBlocks()
        {
            // The early scan returns before any hashing when no bake marker exists.
            _bakeBlocks.Clear();
            bool anyMarker = false;
            for (int i = 0; i < Lines.Count && !anyMarker; i++)
                anyMarker = Lines[i].Kind == TasFrameKind.BakeStart ||
                            Lines[i].Kind == TasFrameKind.BakeEnd;
            if (!anyMarker) return;

            var prefix = new StringBuilder(4096);
            AppendHeaderCanonical(prefix);
            TasFrameLine pendingFramebulk = null;
            TasBakeBlock current = null;
            // Block names compare case-insensitively, matching ValidateBakeMarkers.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < Lines.Count; i++)
            {
                TasFrameLine line = Lines[i];
                if (line.Kind == TasFrameKind.BakeStart)
                {
                    // Parse rejects nested, unmatched and unclosed markers; here they only warn,
                    // since Lines can change after parsing. A nested bake_start drops the open
                    // block and opens none itself, so the following bake_end is reported as
                    // unmatched.
                    if (current != null)
                    {
                        AddWarning("bake_start at line " + line.SourceLine +
                                   " is inside another bake block; that block is ignored.");
                        current = null; // the open block is dropped
                        continue;
                    }
                    // Index is the number of blocks accepted so far, which sets the default file
                    // name.
                    current = new TasBakeBlock
                    {
                        Index = _bakeBlocks.Count,
                        Name = line.BakeName ?? string.Empty,
                        StartLineIndex = i,
                        StartTick = _lineStartTicks[i],
                    };
                }
                else if (line.Kind == TasFrameKind.BakeEnd)
                {
                    // A bake_end with no open block is skipped with a warning.
                    if (current == null)
                    {
                        AddWarning("bake_end at line " + line.SourceLine +
                                   " has no bake_start; it is ignored.");
                        continue;
                    }
                    current.EndLineIndex = i;
                    current.EndTick = _lineStartTicks[i];
                    // An unnamed block gets its file name from its position: the first accepted
                    // unnamed block at index 0 becomes block1.
                    current.FileName = current.Name.Length > 0
                        ? current.Name
                        : "block" + (current.Index + 1).ToString(CultureInfo.InvariantCulture);
                    // Hashed like a checkpoint placed at the bake_end. Unlike checkpoint hashing,
                    // the bake markers never join the chain, while checkpoint lines do.
                    string blockCanonical = pendingFramebulk == null
                        ? prefix.ToString()
                        : prefix.ToString() + pendingFramebulk.ToPipeLine() + "\n";
                    current.Hash = HashText(blockCanonical);
                    // An empty block is rejected before its name is registered, so a later block
                    // may still use that name. Of two blocks with the same name, the first is
                    // kept.
                    if (current.TickCount <= 0)
                        AddWarning("bake block '" + current.FileName + "' covers no ticks; it is ignored.");
                    else if (!names.Add(current.FileName))
                        AddWarning("bake block name '" + current.FileName +
                                   "' is used twice; the second block is ignored.");
                    else
                        _bakeBlocks.Add(current);
                    current = null;
                }
                else if (line.Kind != TasFrameKind.FastForwardEnd &&
                         line.Kind != TasFrameKind.NoRefreshBreak &&
                         line.Kind != TasFrameKind.RecordVideoStart &&
                         line.Kind != TasFrameKind.RecordVideoStop)
                {
                    // The pending framebulk spans the markers, exactly like the
                    // canonical serialization of the whole script.
                    if (pendingFramebulk != null && pendingFramebulk.BehaviourEquals(line))
                    {
                        long merged = (long)pendingFramebulk.Count + line.Count;
                        pendingFramebulk.Count = (int)Math.Min((long)MaxTicksPerLine, merged);
                    }
                    else
                    {
                        if (pendingFramebulk != null)
                        {
                            prefix.Append(pendingFramebulk.ToPipeLine());
                            prefix.Append('\n');
                        }
                        pendingFramebulk = line.Clone();
                    }
                }
            }

            // A block still open at the end of the script is discarded with a warning.
            if (current != null)
                AddWarning("bake_start '" + current.Name + "' is never closed with bake_end; " +
                           "that block is ignored.");
        }

        /// <summary>Structural validation of the bake markers, run at parse time:
        /// nesting, balance and unique block names (the name is the file name).</summary>
        static void ValidateBakeMarkers(TasScript script, string[] sourceLines)
        {
            // The parse-time counterpart of BuildBakeBlocks: the same nesting and name rules, but
            // each violation throws a TasParseException with the source line number.
            TasFrameLine open = null;
            int blockNumber = 0;
            var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < script.Lines.Count; i++)
            {
                TasFrameLine line = script.Lines[i];
                if (line.Kind == TasFrameKind.BakeStart)
                {
                    if (open != null)
                        throw new TasParseException(line.SourceLine, SourceText(sourceLines, line.SourceLine),
                            "bake_start inside the bake block opened at line " + open.SourceLine +
                            " (bake blocks cannot nest; close it with bake_end first)");
                    open = line;
                    // Every bake_start counts toward the default name, so an unnamed second block
                    // is block2 even when the first had its own name. An explicit block2 elsewhere
                    // then collides with it.
                    blockNumber++;
                    string name = line.BakeName.Length > 0
                        ? line.BakeName
                        : "block" + blockNumber.ToString(CultureInfo.InvariantCulture);
                    int first;
                    // The error message names the line of the first use, taken from the dictionary
                    // value.
                    if (names.TryGetValue(name, out first))
                        throw new TasParseException(line.SourceLine, SourceText(sourceLines, line.SourceLine),
                            "bake block name '" + name + "' is already used at line " + first +
                            " (each block needs its own name: it names the .ukbake file)");
                    names[name] = line.SourceLine;
                }
                else if (line.Kind == TasFrameKind.BakeEnd)
                {
                    // A bake_end closes the open block, so the next bake_start may open a new one.
                    if (open == null)
                        throw new TasParseException(line.SourceLine, SourceText(sourceLines, line.SourceLine),
                            "bake_end without a matching bake_start");
                    open = null;
                }
            }
            if (open != null)
                throw new TasParseException(open.SourceLine, SourceText(sourceLines, open.SourceLine),
                    "bake_start is never closed: add bake_end before the end of the script");
        }

        static string SourceText(string[] sourceLines, int lineNumber)
        {
            // lineNumber is 1-based; a number outside the source text gives an empty string.
            return sourceLines == null || lineNumber < 1 || lineNumber > sourceLines.Length
                ? string.Empty
                : sourceLines[lineNumber - 1];
        }

        /// <summary>
        /// The hashed header differs from Serialize: demo, save, author, description and unknown
        /// headers are left out, wait_for_control and load_command are always written, and fist
        /// comes before difficulty. Changing any of this text changes every checkpoint and bake
        /// hash.
        /// </summary>
        void AppendHeaderCanonical(StringBuilder sb)
        {
            // Fixed canonical header for hashing: wait_for_control and
            // load_command are always written, in a fixed order.
            TasProperties p = Properties;
            sb.Append("version ").Append(p.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("host_frametime ").Append(FormatFrametime(p.HostFrametime)).Append('\n');
            sb.Append("seed ").Append(p.Seed.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("start_type ").Append(FormatStartTypeText()).Append('\n');
            sb.Append("wait_for_control ").Append(p.WaitForPlayerControl ? "true" : "false").Append('\n');
            sb.Append("load_command ").Append(p.LoadCommand ?? string.Empty).Append('\n');
            // Optional headers appear only when set, so a script that never set them hashes the
            // same as before those headers existed.
            if (p.StartFist != TasStartFist.Unchanged)
                sb.Append("fist ").Append(FormatStartFist(p.StartFist)).Append('\n');
            // Gameplay headers, in fixed order (difficulty, weapons, loadout).
            if (p.Difficulty != TasDifficulty.Unchanged)
                sb.Append("difficulty ").Append(FormatDifficulty(p.Difficulty)).Append('\n');
            if (p.Weapons != null)
                sb.Append("weapons ").Append(FormatWeapons(p.Weapons)).Append('\n');
            if (p.HasLoadout)
                sb.Append("loadout ").Append(FormatLoadout(p.Loadout)).Append('\n');
        }

        /// <summary>Canonical text of the weapons header value (the part after
        /// 'weapons '): space-joined keys; "none" when no weapon may be drawn.</summary>
        public static string FormatWeapons(List<string> weapons)
        {
            // An empty list writes "none", which ParseWeapons reads back as an empty list, meaning
            // no weapon.
            return weapons == null || weapons.Count == 0 ? "none" : string.Join(" ", weapons.ToArray());
        }

        /// <summary>Canonical text of the loadout header value (the part after
        /// 'loadout '): space-joined field=bits pairs in registry order; "none"
        /// for an empty map.</summary>
        public static string FormatLoadout(Dictionary<string, string> loadout)
        {
            // A null or empty map writes "none", which ParseLoadout reads back as no loadout.
            if (loadout == null || loadout.Count == 0) return "none";
            var sb = new StringBuilder();
            // Iterates the registry rather than the dictionary, so the text does not depend on
            // insertion order. Keys outside WeaponUnlock.LoadoutFields are left out.
            for (int i = 0; i < WeaponUnlock.LoadoutFields.Length; i++)
            {
                string bits;
                if (!loadout.TryGetValue(WeaponUnlock.LoadoutFields[i], out bits)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(WeaponUnlock.LoadoutFields[i]).Append('=').Append(bits);
            }
            return sb.ToString();
        }

        /// <summary>Canonical text of a difficulty header value (the part after
        /// 'difficulty '); "none" for Unchanged.</summary>
        public static string FormatDifficulty(TasDifficulty difficulty)
        {
            // Unchanged and any value not listed fall to "none", which TryParseDifficulty accepts
            // as keeping the current difficulty.
            switch (difficulty)
            {
                case TasDifficulty.Harmless: return "harmless";
                case TasDifficulty.Lenient:  return "lenient";
                case TasDifficulty.Standard: return "standard";
                case TasDifficulty.Violent:  return "violent";
                case TasDifficulty.Brutal:   return "brutal";
                default:                     return "none";
            }
        }

        /// <summary>
        /// Feedbacker is written as "parry", one of the spellings ParseStartFist accepts for it.
        /// </summary>
        public static string FormatStartFist(TasStartFist fist)
        {
            return fist == TasStartFist.Feedbacker ? "parry" :
                fist == TasStartFist.Knuckleblaster ? "knuckleblaster" : "none";
        }

        /// <summary>
        /// Hashing and Serialize share this start_type text.
        /// </summary>
        string FormatStartTypeText()
        {
            return FormatStartType();
        }

        /// <summary>SHA-256 of the canonical text, lower-case hex (64 chars).</summary>
        public static string HashText(string text)
        {
            // Null text hashes like the empty string. UTF-8 bytes are hashed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                // BitConverter gives dash-separated upper-case pairs; removing the dashes and
                // lower-casing yields 64 hex characters.
                return BitConverter.ToString(digest).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        // ---- structural editing helpers (TAS editor support) ----

        /// <summary>Appends a line, giving it at least one tick.</summary>
        public TasFrameLine AppendFrame(TasFrameLine line)
        {
            // A null line is ignored. The kind is not checked, and a marker line still counts 0
            // ticks even with Count raised to 1.
            if (line == null) return null;
            if (line.Count < 1) line.Count = 1;
            Lines.Add(line);
            InvalidateTimeline();
            return line;
        }

        /// <summary>
        /// Inserts a one-tick framebulk after 'index' (or at the start when
        /// index is -1). The new line copies the predecessor's inputs and angles
        /// so the script stays playable before the player retunes it.
        /// </summary>
        public TasFrameLine InsertAfter(int index)
        {
            // An index outside the list, including -1, has no predecessor, so a fresh line is
            // built. After a statement (bake_end, change, ...) the new line is an empty framebulk.
            TasFrameLine predecessor = index >= 0 && index < Lines.Count ? Lines[index] : null;
            TasFrameLine inserted;
            if (predecessor != null)
            {
                // A framebulk predecessor is copied with its inputs and angles; any other line
                // kind gives a default framebulk instead.
                inserted = predecessor.IsFramebulk ? predecessor.Clone() : new TasFrameLine();
            }
            else
            {
                inserted = new TasFrameLine();
                inserted.Pitch = AngleToken.Absolute(0.0);
                inserted.Yaw = AngleToken.Absolute(0.0);
            }
            // One tick, with the copied commands cleared so the new line does not run them a
            // second time.
            inserted.Count = 1;
            inserted.Commands.Clear();

            // index -1 inserts at 0 and an index past the end appends. Example with 3 lines: index
            // 1 inserts at 2, and index 10 appends a fresh line with absolute 0 pitch and yaw,
            // since it has no predecessor.
            int pos = index < 0 ? 0 : Math.Min(index + 1, Lines.Count);
            Lines.Insert(pos, inserted);
            InvalidateTimeline();
            return inserted;
        }

        /// <summary>Inserts a copy of the framebulk at 'index' directly after it.</summary>
        public TasFrameLine Duplicate(int index)
        {
            // An invalid index inserts after the last line instead, and in an empty script
            // InsertAfter(-1) adds a fresh first line.
            if (index < 0 || index >= Lines.Count) return InsertAfter(Lines.Count - 1);
            // Unlike InsertAfter, the copy keeps its commands and its count.
            TasFrameLine copy = Lines[index].Clone();
            Lines.Insert(index + 1, copy);
            InvalidateTimeline();
            return copy;
        }

        public void RemoveAt(int index)
        {
            // An index outside the list is ignored.
            if (index < 0 || index >= Lines.Count) return;
            Lines.RemoveAt(index);
            InvalidateTimeline();
        }

        /// <summary>
        /// Splits the framebulk at 'index' into two consecutive lines that
        /// share the same inputs and angles. 'firstCount' ticks go to the first
        /// line, the rest to the new second line, which gets no commands.
        /// Returns the second line, or null on failure.
        /// </summary>
        public TasFrameLine SplitBulk(int index, int firstCount)
        {
            // The kind is not checked; only the count range is.
            if (index < 0 || index >= Lines.Count) return null;
            TasFrameLine line = Lines[index];
            // Both parts need at least one tick. Example: count 10 with firstCount 4 gives 4 and
            // 6, while firstCount 0 or 10 fails.
            if (firstCount < 1 || firstCount >= line.Count) return null;

            TasFrameLine second = line.Clone();
            second.Count = line.Count - firstCount;
            // Commands stay on the first part only, so they are not run again when the second part
            // starts.
            second.Commands.Clear();
            line.Count = firstCount;
            Lines.Insert(index + 1, second);
            InvalidateTimeline();
            return second;
        }

        /// <summary>Splits the framebulk at 'index' into two halves (floor/ceil).
        /// Returns false when the line has a single tick.</summary>
        public bool SplitBulkInHalf(int index)
        {
            // A single-tick line cannot split, so it returns false.
            if (index < 0 || index >= Lines.Count) return false;
            int total = Lines[index].Count;
            if (total < 2) return false;
            // The first half gets the floor: a count of 7 splits into 3 and 4.
            return SplitBulk(index, Math.Max(1, total / 2)) != null;
        }

        // ---- serialization ----

        /// <summary>
        /// Writes the canonical .uktas text. Ordering, and the per-framebulk
        /// position in the script, are preserved.
        /// </summary>
        public string Serialize()
        {
            // version, host_frametime, seed and start_type are always written; other headers only
            // when set. wait_for_control is written only when false, since true is the parse
            // default. An unknown header with an empty value is written as "key:", because
            // ParseHeader rejects a bare key with no separator.
            var sb = new StringBuilder(4096);
            sb.AppendLine("version " + Properties.Version.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("host_frametime " + FormatFrametime(Properties.HostFrametime));
            sb.AppendLine("seed " + Properties.Seed.ToString(CultureInfo.InvariantCulture));
            // Free-text values pass through SanitizeLine so they stay on a single header line.
            if (!string.IsNullOrEmpty(Properties.Demo))
                sb.AppendLine("demo " + SanitizeLine(Properties.Demo));
            if (!string.IsNullOrEmpty(Properties.SaveName))
                sb.AppendLine("save " + SanitizeLine(Properties.SaveName));
            sb.AppendLine("start_type " + FormatStartType());
            if (Properties.Difficulty != TasDifficulty.Unchanged)
                sb.AppendLine("difficulty " + FormatDifficulty(Properties.Difficulty));
            if (Properties.StartFist != TasStartFist.Unchanged)
                sb.AppendLine("fist " + FormatStartFist(Properties.StartFist));
            if (Properties.Weapons != null)
                sb.AppendLine("weapons " + FormatWeapons(Properties.Weapons));
            if (Properties.HasLoadout)
                sb.AppendLine("loadout " + FormatLoadout(Properties.Loadout));
            // Omitted when true, since the parse default is already true.
            if (!Properties.WaitForPlayerControl)
                sb.AppendLine("wait_for_control false");
            if (!string.IsNullOrEmpty(Properties.LoadCommand))
                sb.AppendLine("load_command " + SanitizeLine(Properties.LoadCommand));
            if (!string.IsNullOrEmpty(Properties.Author))
                sb.AppendLine("author " + SanitizeLine(Properties.Author));
            if (!string.IsNullOrEmpty(Properties.Description))
                sb.AppendLine("description " + SanitizeLine(Properties.Description));
            // Preserved unknown headers round-trip after the known ones.
            for (int i = 0; i < Properties.Extras.Count; i++)
                sb.AppendLine(Properties.Extras[i].Key + (SanitizeLine(Properties.Extras[i].Value).Length == 0 ? ":" : " ") + SanitizeLine(Properties.Extras[i].Value));
            // Everything after this keyword is parsed as lines, so it must follow all headers.
            sb.AppendLine("frames");
            // Equal neighbours are written as one line, so a save followed by a load can return
            // fewer lines than were saved.
            var bulked = BuildBulkedLines();
            for (int i = 0; i < bulked.Count; i++)
                sb.AppendLine(bulked[i].ToPipeLine());
            return sb.ToString();
        }

        /// <summary>
        /// Coalesces adjacent framebulks with equal behaviour for serialization.
        /// A merged line holds at most MaxTicksPerLine ticks.
        /// </summary>
        List<TasFrameLine> BuildBulkedLines()
        {
            // Works on clones, so summing counts never changes Lines. Any neighbours that
            // BehaviourEquals accepts are merged, whatever their kind.
            var result = new List<TasFrameLine>(Lines.Count);
            TasFrameLine current = null;
            for (int i = 0; i < Lines.Count; i++)
            {
                TasFrameLine line = Lines[i];
                if (current != null && current.BehaviourEquals(line))
                {
                    long combined = (long)current.Count + line.Count;
                    current.Count = (int)Math.Min((long)MaxTicksPerLine, combined);
                    continue;
                }
                // A line that differs from the one before starts a new output line.
                current = line.Clone();
                result.Add(current);
            }
            return result;
        }

        string FormatStartType()
        {
            switch (Properties.StartType)
            {
                case TasStartType.RestartMission: return "restart_mission";
                // The level name is sanitized; a load_state slot is written as an
                // invariant-culture integer.
                case TasStartType.LoadLevel: return "load_level " + SanitizeLine(Properties.LoadLevelName);
                case TasStartType.LoadState:
                    return "load_state " + Properties.LoadStateSlot.ToString(CultureInfo.InvariantCulture);
                case TasStartType.MainMenu: return "main_menu";
                default: return "none";
            }
        }

        /// <summary>Stable decimal text for a frametime value (no locale dependence).</summary>
        public static string FormatFrametime(double value)
        {
            // At least one decimal and up to eleven more places, independent of the locale.
            // Examples: 0.008 gives "0.008" and 1 gives "1.0".
            return value.ToString("0.0##########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Newlines become spaces so a value cannot spill onto a second header line.
        /// </summary>
        static string SanitizeLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>Writes the script atomically (temp file then replace/move).</summary>
        public void Save(string path)
        {
            // The target directory is created first when it does not exist.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            string text = Serialize();
            // The text goes to path plus ".tmp" first, so the real file is only replaced after a
            // complete write.
            string tmp = path + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // An existing file is swapped in with File.Replace; a new one is moved into place.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                // On failure the temp file is removed if it can be, and the original exception is
                // rethrown. SourceName changes only after a successful save.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
            SourceName = path;
        }

        // ---- loading / parsing ----

        /// <summary>Loads and parses a .uktas file. Throws TasParseException on fatal errors.</summary>
        public static TasScript Load(string path)
        {
            // A missing file raises FileNotFoundException before any parsing; parse errors surface
            // as TasParseException.
            if (!File.Exists(path))
                throw new FileNotFoundException("TAS script not found: " + path, path);
            TasScript script = Parse(File.ReadAllText(path), path);
            script.SourceName = path;
            return script;
        }

        /// <summary>Creates an empty editable script with the requested defaults (used by the editor).</summary>
        public static TasScript CreateDefault(int seed, double hostFrametime)
        {
            var script = new TasScript();
            script.Properties.Seed = seed;
            // An out-of-range frametime is clamped rather than rejected, unlike Parse.
            script.Properties.HostFrametime = ClampFrametime(hostFrametime);
            return script;
        }

        /// <summary>Clamps a host frametime to the supported range.</summary>
        public static double ClampFrametime(double value)
        {
            // Examples: NaN or 0 gives 0.0001, 2.0 gives 1.0 and 0.008 is kept.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < MinFrametime) return MinFrametime;
            if (value > MaxFrametime) return MaxFrametime;
            return value;
        }

        /// <summary>
        /// Parses .uktas text. Throws TasParseException with a line number for
        /// structurally malformed input. Suspicious but recoverable input is
        /// reported through Warnings.
        /// </summary>
        public static TasScript Parse(string text, string sourceName)
        {
            // SourceName is stored here and overwritten by Load with the path.
            var script = new TasScript();
            script.SourceName = sourceName ?? string.Empty;
            // Null text yields an empty script with no warning.
            if (text == null) return script;

            // CRLF and lone CR are first turned into LF, so each break counts as one line and line
            // numbers match the file. The resulting array is also used to quote source text in
            // bake-marker errors.
            string[] raw = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool framesStarted = false;

            for (int lineIndex = 0; lineIndex < raw.Length; lineIndex++)
            {
                int lineNumber = lineIndex + 1;
                string line = raw[lineIndex];
                // Comments are stripped before trimming, so a line holding only a comment is
                // skipped.
                string code = StripComment(line).Trim();
                if (code.Length == 0) continue;

                // Matching is case-insensitive. A second "frames" line is simply skipped.
                if (string.Equals(code, "frames", StringComparison.OrdinalIgnoreCase))
                {
                    framesStarted = true;
                    continue;
                }

                // Before "frames" every line is a header; after it a header line is parsed as a
                // statement and usually fails as unknown.
                if (!framesStarted)
                {
                    ParseHeader(script, code, lineNumber, line);
                    continue;
                }

                // Any '|' makes the line a framebulk; other lines are statements.
                if (code.IndexOf('|') >= 0)
                    script.Lines.Add(ParseFramebulk(script, code, lineNumber, line));
                else
                    script.Lines.Add(ParseSpecial(script, code, lineNumber, line));
            }

            // Structural validation over the complete script: a bake block that
            // can never complete is a parse error.
            ValidateBakeMarkers(script, raw);
            if (script.Properties.HostFrametime < MinFrametime)
                throw new TasParseException(1, string.Empty, "host_frametime must be at least " + MinFrametime);
            if (script.Lines.Count == 0)
                script.AddWarning("Script contains no framebulks.");

            // Marks the timeline dirty so the first lookup builds it from the parsed lines.
            script.InvalidateTimeline();
            return script;
        }

        /// <summary>
        /// Examples: "seed 42", "seed=42", "seed : 42" and "seed:42" all give key "seed" and value
        /// "42". A repeated header overwrites the earlier value; unknown headers accumulate.
        /// </summary>
        static void ParseHeader(TasScript script, string code, int lineNumber, string raw)
        {
            // Headers are "key value" or "key=value" / "key:value".
            int split = 0;
            // The key ends at the first space, tab, ':' or '='.
            while (split < code.Length && code[split] != ' ' && code[split] != '\t'
                && code[split] != ':' && code[split] != '=') split++;
            // Throws on an empty key (":x") or on a key with nothing after it ("seed").
            if (split == 0 || split >= code.Length)
                throw new TasParseException(lineNumber, raw, "header line has no value: '" + code + "'");

            string key = code.Substring(0, split);
            int valueStart = split;
            while (valueStart < code.Length && (code[valueStart] == ' ' || code[valueStart] == '\t')) valueStart++;
            // At most one ':' or '=' is skipped after any spaces; the value is then trimmed.
            if (valueStart < code.Length && (code[valueStart] == ':' || code[valueStart] == '='))
                valueStart++;
            string value = code.Substring(valueStart).Trim();

            // Keys are matched lower-case with '-' read as '_', so "Host-Frametime" selects
            // host_frametime.
            string normalizedKey = key.ToLowerInvariant().Replace('-', '_');
            switch (normalizedKey)
            {
                case "version":
                    int version;
                    // Version 0 or below, or a non-number, is a parse error.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version < 1)
                        throw new TasParseException(lineNumber, raw, "version must be a positive integer");
                    script.Properties.Version = version;
                    break;

                case "seed":
                case "rng_seed":
                case "random_seed":
                    int seed;
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
                        throw new TasParseException(lineNumber, raw, "seed must be a 32-bit integer");
                    script.Properties.Seed = seed;
                    break;

                case "host_frametime":
                case "frametime":
                case "default_frametime":
                case "ft":
                    double parsedFrametime;
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedFrametime)
                        || double.IsNaN(parsedFrametime) || double.IsInfinity(parsedFrametime))
                        throw new TasParseException(lineNumber, raw, "host_frametime must be a number");
                    // Unlike CreateDefault, an out-of-range header frametime fails the parse.
                    if (parsedFrametime < MinFrametime || parsedFrametime > MaxFrametime)
                        throw new TasParseException(lineNumber, raw,
                            "host_frametime must be between " + MinFrametime + " and " + MaxFrametime +
                            " seconds");
                    script.Properties.HostFrametime = parsedFrametime;
                    break;

                case "demo":
                    // Recorded for round-tripping.
                    script.Properties.Demo = value;
                    break;

                case "save":
                case "savestate":
                    script.Properties.SaveName = value;
                    break;

                case "starttype":
                case "start_type":
                case "start":
                    ParseStartType(script, value, lineNumber, raw);
                    break;

                case "load":
                case "loadlevel":
                case "load_level":
                    // "load 1-4" goes through ParseStartType as "load_level 1-4", giving LoadLevel
                    // with scene "1-4".
                    ParseStartType(script, "load_level " + value, lineNumber, raw);
                    break;

                case "loadcommand":
                case "load_command":
                    script.Properties.LoadCommand = value;
                    break;

                case "waitforcontrol":
                case "wait_for_control":
                case "wait_for_player_control":
                case "wait_for_player":
                    bool waitForControl;
                    // bool.TryParse accepts true or false in any letter case.
                    if (!bool.TryParse(value, out waitForControl))
                        throw new TasParseException(lineNumber, raw, "wait_for_control must be true or false");
                    script.Properties.WaitForPlayerControl = waitForControl;
                    break;

                case "fist":
                case "start_fist":
                    script.Properties.StartFist = ParseStartFist(value, lineNumber, raw);
                    break;

                case "difficulty":
                    // Unknown values warn and keep the game's current difficulty.
                    TasDifficulty parsedDifficulty;
                    // current and none parse successfully and leave Difficulty Unchanged.
                    if (TryParseDifficulty(value, out parsedDifficulty))
                        script.Properties.Difficulty = parsedDifficulty;
                    else
                        script.AddWarning("Line " + lineNumber + ": unknown difficulty '" + value +
                                          "' (use harmless, lenient, standard, violent, brutal or 0-4); the game's " +
                                          "current difficulty is kept.");
                    break;

                case "weapons":
                    ParseWeapons(script, value, lineNumber);
                    break;

                case "loadout":
                    ParseLoadout(script, value, lineNumber, raw);
                    break;

                case "author":
                    script.Properties.Author = value;
                    break;

                case "desc":
                case "description":
                    script.Properties.Description = value;
                    break;

                default:
                    // Unknown headers are preserved so they round-trip.
                    script.Properties.Extras.Add(new KeyValuePair<string, string>(key, value));
                    script.AddWarning("Line " + lineNumber + ": preserved unknown header '" + key + "'.");
                    break;
            }
        }

        /// <summary>Parses a difficulty header value: harmless|lenient|standard|
        /// violent|brutal or 0-4. current|none leaves the game untouched. Case and
        /// whitespace insensitive.</summary>
        public static bool TryParseDifficulty(string value, out TasDifficulty difficulty)
        {
            // Returns true with Unchanged for current and none, and false for anything unknown,
            // including the empty string.
            difficulty = TasDifficulty.Unchanged;
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            switch (v)
            {
                case "harmless": difficulty = TasDifficulty.Harmless; return true;
                case "lenient":  difficulty = TasDifficulty.Lenient; return true;
                case "standard": difficulty = TasDifficulty.Standard; return true;
                case "violent":  difficulty = TasDifficulty.Violent; return true;
                case "brutal":   difficulty = TasDifficulty.Brutal; return true;
                case "current":
                case "none":     return true;
                default:
                    int number;
                    // Digits 0 to 4 are cast directly to the enum.
                    if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) &&
                        number >= 0 && number <= 4)
                    {
                        difficulty = (TasDifficulty)number;
                        return true;
                    }
                    return false;
            }
        }

        /// <summary>Parses a weapons header value: space/comma-separated unlock
        /// keys (see WeaponUnlock.GearKeys), kept in registry order. 'none' = no
        /// weapon allowed. Unknown keys are ignored with a warning.</summary>
        static void ParseWeapons(TasScript script, string value, int lineNumber)
        {
            // Tokens may be separated by spaces, tabs or commas; empty tokens are dropped.
            string[] tokens = (value ?? string.Empty).Split(new[] { ' ', '\t', ',' },
                StringSplitOptions.RemoveEmptyEntries);

            // "none" means no weapon only when it is the only token.
            if (tokens.Length == 1 && tokens[0].Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                script.Properties.Weapons = new List<string>();
                return;
            }

            // Keys are lower-cased before the check, and the set removes duplicates.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < tokens.Length; i++)
            {
                string key = tokens[i].ToLowerInvariant();
                if (WeaponUnlock.IsGearKey(key))
                    keys.Add(key);
                else
                    script.AddWarning("Line " + lineNumber + ": unknown weapon key '" + tokens[i] +
                                      "' ignored (valid: " + string.Join(" ", WeaponUnlock.GearKeys) + ").");
            }

            // With no valid key, Weapons keeps its previous value (null unless set by an earlier
            // weapons header), and the player's weapons are left alone.
            if (keys.Count == 0)
            {
                script.AddWarning("Line " + lineNumber + ": weapons header has no valid key; " +
                                  "the player's current weapons are kept.");
                return;
            }

            // The output follows the order of WeaponUnlock.GearKeys, not the order written.
            var ordered = new List<string>(keys.Count);
            for (int i = 0; i < WeaponUnlock.GearKeys.Length; i++)
                if (keys.Contains(WeaponUnlock.GearKeys[i])) ordered.Add(WeaponUnlock.GearKeys[i]);
            script.Properties.Weapons = ordered;
        }

        /// <summary>Parses a loadout header value: whitespace-separated field=bits
        /// tokens on the WeaponUnlock.LoadoutFields registry fields, each bits string
        /// three chars: i = IfEquipped, o = ForceOn, x = ForceOff. 'none' = no
        /// loadout. A malformed token or unknown field is a parse error.</summary>
        static void ParseLoadout(TasScript script, string value, int lineNumber, string raw)
        {
            // Separated by whitespace only; unlike weapons, commas are not separators.
            string[] tokens = (value ?? string.Empty).Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);

            // "none" as the sole token clears any loadout set earlier.
            if (tokens.Length == 1 && tokens[0].Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                script.Properties.Loadout = null;
                return;
            }

            var loadout = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int t = 0; t < tokens.Length; t++)
            {
                string token = tokens[t];
                int eq = token.IndexOf('=');
                string field;
                // Each token needs a non-empty field before '=' and exactly three characters after
                // it; an unknown field is an error.
                if (eq <= 0 || token.Length - eq - 1 != 3 || !WeaponUnlock.TryNormalizeLoadoutField(token.Substring(0, eq), out field))
                    throw new TasParseException(lineNumber, raw,
                        "loadout token '" + token + "' must look like <field>=<b><r><g> with field one of " +
                        string.Join(", ", WeaponUnlock.LoadoutFields));

                // Each variant char is normalized through its option.
                char[] bits = new char[3];
                for (int i = 0; i < 3; i++)
                {
                    int option;
                    if (!WeaponUnlock.TryOptionFromChar(token[eq + 1 + i], out option))
                        throw new TasParseException(lineNumber, raw,
                            "loadout token '" + token + "': each variant must be i (IfEquipped), o (ForceOn) or x (ForceOff)");
                    // Each character is read through its option and written back as that option's
                    // canonical character, so the stored bits are normalized.
                    bits[i] = WeaponUnlock.OptionToChar(option);
                }
                // A repeated field keeps its last value.
                loadout[field] = new string(bits);
            }

            // An empty value with no tokens stores null, the same as none.
            script.Properties.Loadout = loadout.Count > 0 ? loadout : null;
        }

        /// <summary>
        /// Case and whitespace are ignored; any spelling not listed is a parse error.
        /// </summary>
        static TasStartFist ParseStartFist(string value, int lineNumber, string raw)
        {
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            switch (v)
            {
                case "parry":
                case "feedbacker":
                case "blue":
                    return TasStartFist.Feedbacker;
                case "knuckleblaster":
                case "knuckle":
                case "red":
                    return TasStartFist.Knuckleblaster;
                case "current":
                case "none":
                    return TasStartFist.Unchanged;
                default:
                    throw new TasParseException(lineNumber, raw, "fist must be knuckleblaster or parry");
            }
        }

        static void ParseStartType(TasScript script, string value, int lineNumber, string raw)
        {
            string v = (value ?? string.Empty).Trim();
            // Empty, none and current all mean no start action.
            if (v.Length == 0 || v.Equals("none", StringComparison.OrdinalIgnoreCase)
                || v.Equals("current", StringComparison.OrdinalIgnoreCase))
            {
                script.Properties.StartType = TasStartType.None;
                return;
            }
            if (v.Equals("restart_mission", StringComparison.OrdinalIgnoreCase)
                || v.Equals("restart", StringComparison.OrdinalIgnoreCase))
            {
                script.Properties.StartType = TasStartType.RestartMission;
                return;
            }
            if (v.Equals("main_menu", StringComparison.OrdinalIgnoreCase)
                || v.Equals("menu", StringComparison.OrdinalIgnoreCase)
                || v.Equals("title", StringComparison.OrdinalIgnoreCase))
            {
                script.Properties.StartType = TasStartType.MainMenu;
                return;
            }
            // The load_level and load_state prefixes are checked before the shorter "load "
            // prefix; otherwise "load_level x" would never reach its own branch.
            if (v.StartsWith("load_level", StringComparison.OrdinalIgnoreCase))
            {
                string scene = v.Substring("load_level".Length).Trim();
                if (scene.Length == 0)
                    throw new TasParseException(lineNumber, raw, "load_level needs a scene name");
                script.Properties.StartType = TasStartType.LoadLevel;
                script.Properties.LoadLevelName = scene;
                return;
            }
            if (v.StartsWith("load_state", StringComparison.OrdinalIgnoreCase))
            {
                string slotText = v.Substring("load_state".Length).Trim();
                int slot;
                // Slots 0 to 9 are accepted.
                if (!int.TryParse(slotText, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                    || slot < 0 || slot >= 10)
                    throw new TasParseException(lineNumber, raw, "load_state slot must be 0-" + (10 - 1));
                script.Properties.StartType = TasStartType.LoadState;
                script.Properties.LoadStateSlot = slot;
                return;
            }
            // The space in "load " keeps a bare "load" and other words from matching; such text
            // falls through to the error below.
            if (v.StartsWith("load ", StringComparison.OrdinalIgnoreCase))
            {
                string scene = v.Substring("load".Length).Trim();
                if (scene.Length == 0)
                    throw new TasParseException(lineNumber, raw, "load needs a level (e.g. load 1-4)");
                script.Properties.StartType = TasStartType.LoadLevel;
                script.Properties.LoadLevelName = scene;
                return;
            }
            throw new TasParseException(lineNumber, raw,
                "start_type must be none, restart_mission, main_menu, load_level <scene>, or load_state <slot>");
        }

        /// <summary>Parses a 7- or 8-field framebulk line (autofuncs|movement|actions|frametime|yaw|pitch|frames|commands).</summary>
        static TasFrameLine ParseFramebulk(TasScript script, string code, int lineNumber, string raw)
        {
            // 7 fields mean no commands column, and a command may not contain '|'. Example:
            // "||||||" splits into 7 empty fields.
            string[] fields = code.Split('|');
            if (fields.Length < 7)
                throw new TasParseException(lineNumber, raw,
                    "framebulk needs 7 or 8 fields: autofuncs|movement|actions|frametime|yaw|pitch|frames|commands");
            if (fields.Length > 8)
                throw new TasParseException(lineNumber, raw,
                    "framebulk has " + fields.Length + " fields; the format has exactly 8 (commands may contain " +
                    "';' but not '|')");

            var line = new TasFrameLine();
            line.SourceLine = lineNumber;

            // Each input column is tokenized independently.
            line.Autofuncs = TasInputColumns.ParseAutofuncs(fields[0].Trim(), lineNumber, raw);
            // Movement and action letters are parsed separately and combined into one Buttons
            // mask.
            line.Buttons = TasInputColumns.ParseMovement(fields[1].Trim(), lineNumber, raw)
                         | TasInputColumns.ParseActions(fields[2].Trim(), lineNumber, raw);
            // Autofunc 'g' combined with a held Slide only warns.
            if ((line.Autofuncs & TasAutofuncs.GroundSlam) != 0 && (line.Buttons & TasButtons.Slide) != 0)
                script.AddWarning("Line " + lineNumber + ": autofunc 'g' with Slide held by the framebulk: " +
                                  "the held press stops the slam from releasing Slide (held-slam), and the " +
                                  "landing gets no fresh Slide press for autoslide. Remove the movement 's' " +
                                  "and let g/s press it.");

            string frametimeField = fields[3].Trim();
            // An empty or '-' frametime leaves the line on the host frametime.
            if (frametimeField.Length > 0 && frametimeField != "-")
            {
                double ft;
                if (!double.TryParse(frametimeField, NumberStyles.Float, CultureInfo.InvariantCulture, out ft)
                    || double.IsNaN(ft) || double.IsInfinity(ft))
                    throw new TasParseException(lineNumber, raw, "frametime (field 4) must be a number or '-'");
                if (ft < MinFrametime || ft > MaxFrametime)
                    throw new TasParseException(lineNumber, raw,
                        "frametime must be between " + MinFrametime + " and " + MaxFrametime + " seconds");
                line.HasFrametimeOverride = true;
                line.FrametimeOverride = ft;
            }

            line.Yaw = AngleToken.Parse(fields[4].Trim(), "yaw", lineNumber, raw);
            line.Pitch = AngleToken.Parse(fields[5].Trim(), "pitch", lineNumber, raw);

            int count;
            // The count must be between 1 and MaxTicksPerLine.
            if (!int.TryParse(fields[6].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
                throw new TasParseException(lineNumber, raw, "frames (field 7) must be a positive integer");
            if (count > MaxTicksPerLine)
                throw new TasParseException(lineNumber, raw,
                    "frames exceeds the " + MaxTicksPerLine + " per-line limit");
            line.Count = count;

            // Only an absolute pitch is range-checked; the line is kept and only a warning is
            // added.
            if (!line.Pitch.Unchanged && !line.Pitch.IsDelta)
            {
                // Pitch outside -89.9..89.9 only warns.
                if (line.Pitch.Value < -89.9 || line.Pitch.Value > 89.9)
                    script.AddWarning("Line " + lineNumber + ": pitch " + line.Pitch.Raw +
                                      " is outside -89.9..89.9 and will be clamped during playback.");
            }

            // Commands are split on ';' with empty entries dropped.
            if (fields.Length >= 8)
                ParseCommands(line, fields[7]);

            return line;
        }

        /// <summary>
        /// Parses a non-framebulk statement line: save, seed, target_yaw,
        /// norefresh (optional label), ff, FFF, change, look_at, bake_start
        /// (optional name), bake_end, record_video and record_video_stop.
        /// </summary>
        static TasFrameLine ParseSpecial(TasScript script, string code, int lineNumber, string raw)
        {
            // Tokens are split on spaces and tabs, so quoted arguments with spaces are not
            // supported.
            string[] tokens = code.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
                throw new TasParseException(lineNumber, raw, "empty statement");

            // Keywords are matched lower-case, so FFF and fff are the same statement.
            string keyword = tokens[0].ToLowerInvariant();
            switch (keyword)
            {
                case "save":
                    if (tokens.Length < 2)
                        throw new TasParseException(lineNumber, raw, "save needs a name: save <name>");
                    // Only the first argument is read; further tokens are ignored. The same holds
                    // for seed and target_yaw.
                    return new TasFrameLine { Kind = TasFrameKind.Save, SaveName = tokens[1], Count = 1, SourceLine = lineNumber };

                case "seed":
                    if (tokens.Length < 2)
                        throw new TasParseException(lineNumber, raw, "seed needs a number: seed <number>");
                    int seedValue;
                    if (!int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seedValue))
                        throw new TasParseException(lineNumber, raw, "seed must be a 32-bit integer");
                    return new TasFrameLine
                    {
                        Kind = TasFrameKind.Seed,
                        SeedValue = seedValue,
                        Count = 1,
                        SourceLine = lineNumber,
                    };

                case "target_yaw":
                    if (tokens.Length < 2)
                        throw new TasParseException(lineNumber, raw, "target_yaw needs a value: target_yaw <value>");
                    var target = AngleToken.Parse(tokens[1], "target yaw", lineNumber, raw);
                    // A target yaw must be absolute; '-' or a delta token fails.
                    if (target.Unchanged || target.IsDelta)
                        throw new TasParseException(lineNumber, raw, "target_yaw needs an absolute angle");
                    return new TasFrameLine
                    {
                        Kind = TasFrameKind.TargetYaw,
                        TargetYaw = target,
                        Count = 1,
                        SourceLine = lineNumber,
                    };

                case "norefresh":
                {
                    // norefresh produces a Checkpoint-kind line with 0 ticks; any further tokens
                    // are joined with single spaces into its label.
                    var checkpoint = new TasFrameLine();
                    checkpoint.Kind = TasFrameKind.Checkpoint;
                    checkpoint.Count = 0;
                    checkpoint.CheckpointLabel = tokens.Length > 1
                        ? string.Join(" ", tokens, 1, tokens.Length - 1)
                        : string.Empty;
                    checkpoint.SourceLine = lineNumber;
                    return checkpoint;
                }

                case "ff":
                {
                    var marker = new TasFrameLine();
                    marker.Kind = TasFrameKind.FastForwardEnd;
                    marker.Count = 0;
                    marker.SourceLine = lineNumber;
                    return marker;
                }

                case "fff":
                    // FFF is a standalone marker: any extra token is a script error.
                    if (tokens.Length > 1)
                        throw new TasParseException(lineNumber, raw,
                            "FFF is a standalone marker and takes nothing else: put it alone on its line");
                    // FFF produces the NoRefreshBreak kind that BuildNoRefreshBreaks collects.
                    return new TasFrameLine { Kind = TasFrameKind.NoRefreshBreak, Count = 0, SourceLine = lineNumber };

                case "change":
                    return ParseChange(script, tokens, lineNumber, raw);

                case "look_at":
                    return ParseLookAt(tokens, lineNumber, raw);

                case "bake_start":
                {
                    // Optional block name; a missing name is auto-assigned. The
                    // name is the output file ('<name>.ukbake'), so it must be
                    // filesystem-safe.
                    if (tokens.Length > 2)
                        throw new TasParseException(lineNumber, raw,
                            "bake_start takes at most one name: bake_start [name]");
                    // Without a name the block is named by position later; allowed characters are
                    // letters, digits, '-', '_' and '.'.
                    string name = tokens.Length > 1 ? tokens[1] : string.Empty;
                    for (int i = 0; i < name.Length; i++)
                    {
                        char c = name[i];
                        if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                            throw new TasParseException(lineNumber, raw,
                                "bake block name '" + name + "' may only use letters, digits, '-', '_' and '.'");
                    }
                    return new TasFrameLine
                    {
                        Kind = TasFrameKind.BakeStart,
                        Count = 0,
                        BakeName = name,
                        SourceLine = lineNumber,
                    };
                }

                case "bake_end":
                    // bake_end and record_video_stop reject any extra token.
                    if (tokens.Length > 1)
                        throw new TasParseException(lineNumber, raw,
                            "bake_end is a standalone marker and takes nothing else");
                    return new TasFrameLine { Kind = TasFrameKind.BakeEnd, Count = 0, SourceLine = lineNumber };

                case "record_video":
                {
                    // Starts a video recording to the given file name, taken as
                    // written. Exactly one token: a path with spaces is not supported.
                    if (tokens.Length != 2)
                        throw new TasParseException(lineNumber, raw,
                            "record_video needs exactly one file name: record_video <file>");
                    // The file name is stored as written and is not checked here.
                    return new TasFrameLine
                    {
                        Kind = TasFrameKind.RecordVideoStart,
                        Count = 0,
                        RecordFile = tokens[1],
                        SourceLine = lineNumber,
                    };
                }

                case "record_video_stop":
                    if (tokens.Length > 1)
                        throw new TasParseException(lineNumber, raw,
                            "record_video_stop is a standalone marker and takes nothing else");
                    return new TasFrameLine { Kind = TasFrameKind.RecordVideoStop, Count = 0, SourceLine = lineNumber };

                default:
                    throw new TasParseException(lineNumber, raw,
                        "unknown statement '" + keyword + "' (expected an 8-field framebulk, save, seed, " +
                        "change yaw|pitch to <v> over <t> s, target_yaw, look_at, norefresh, FFF, bake_start, bake_end, " +
                        "record_video or record_video_stop)");
            }
        }

        /// <summary>Parses a change line: 'change yaw|pitch to &lt;value&gt; over &lt;time&gt; s'.</summary>
        static TasFrameLine ParseChange(TasScript script, string[] tokens, int lineNumber, string raw)
        {
            // Only tokens 0 to 5 are read, so the trailing unit word is not checked. Example:
            // "change yaw to 90 over 0.5 s" targets yaw 90 over half a second.
            if (tokens.Length < 6 ||
                (!tokens[1].Equals("yaw", StringComparison.OrdinalIgnoreCase) &&
                 !tokens[1].Equals("pitch", StringComparison.OrdinalIgnoreCase)))
                throw new TasParseException(lineNumber, raw,
                    "change needs 'change yaw to <value> over <time> s' or 'change pitch to <value> over <time> s'");
            if (!tokens[2].Equals("to", StringComparison.OrdinalIgnoreCase) ||
                !tokens[4].Equals("over", StringComparison.OrdinalIgnoreCase))
                throw new TasParseException(lineNumber, raw,
                    "change needs 'change yaw to <value> over <time> s'");

            bool isYaw = tokens[1].Equals("yaw", StringComparison.OrdinalIgnoreCase);
            // The target must be absolute; '-' or a delta token fails.
            AngleToken value = AngleToken.Parse(tokens[3], isYaw ? "yaw" : "pitch", lineNumber, raw);
            if (value.Unchanged || value.IsDelta)
                throw new TasParseException(lineNumber, raw,
                    "change needs an absolute " + (isYaw ? "yaw" : "pitch") + " value");

            double seconds;
            // The duration must be a finite number of seconds above zero.
            if (!double.TryParse(tokens[5], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ||
                double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0.0)
                throw new TasParseException(lineNumber, raw, "change needs a time in seconds greater than 0");

            var line = new TasFrameLine
            {
                Kind = isYaw ? TasFrameKind.ChangeYaw : TasFrameKind.ChangePitch,
                ChangeSeconds = seconds,
                SourceLine = lineNumber,
            };
            if (isYaw) line.Yaw = value;
            else line.Pitch = value;
            line.Count = 1; // nominal: a change line takes no script ticks
            return line;
        }

        /// <summary>
        /// Parses a look_at line: 'look_at off', 'look_at ARG [HITBOX] [ox oy
        /// oz]', 'look_at entity ID [HITBOX] [ox oy oz]', or
        /// 'look_at X Y Z'.
        /// </summary>
        static TasFrameLine ParseLookAt(string[] tokens, int lineNumber, string raw)
        {
            // A look_at line takes no ticks. 'look_at off' returns it with LookAtEnabled false,
            // which clears the standing look_at.
            var line = new TasFrameLine { Kind = TasFrameKind.LookAt, Count = 0, SourceLine = lineNumber };
            if (tokens.Length == 2 && tokens[1].Equals("off", StringComparison.OrdinalIgnoreCase))
                return line;
            if (tokens.Length < 2)
                throw new TasParseException(lineNumber, raw,
                    "look_at needs 'look_at <type|category> [hitbox] [ox oy oz]', 'look_at entity <id> [hitbox] [ox oy oz]', 'look_at <x> <y> <z>' or 'look_at off'");

            // Exactly three numbers make a world point. This is checked before the name branch, so
            // "look_at 1 2 3" is a point, not a name.
            if (tokens.Length == 4 && IsLookAtOffsetToken(tokens[1]) &&
                IsLookAtOffsetToken(tokens[2]) && IsLookAtOffsetToken(tokens[3]))
            {
                line.LookAtEnabled = true;
                line.LookAtIsPoint = true;
                line.LookAtPointX = ParseLookAtOffset(tokens[1], lineNumber, raw);
                line.LookAtPointY = ParseLookAtOffset(tokens[2], lineNumber, raw);
                line.LookAtPointZ = ParseLookAtOffset(tokens[3], lineNumber, raw);
                return line;
            }

            // 'entity' is followed by an id of 1 or more, then the same optional hitbox and offset
            // as a name.
            if (tokens[1].Equals("entity", StringComparison.OrdinalIgnoreCase))
            {
                if (tokens.Length < 3)
                    throw new TasParseException(lineNumber, raw,
                        "look_at entity takes an id, an optional hitbox and an optional offset of three numbers: look_at entity <id> [hitbox] [ox oy oz]");
                int id;
                if (!int.TryParse(tokens[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id < 1)
                    throw new TasParseException(lineNumber, raw,
                        "look_at entity id must be a positive integer");
                line.LookAtEnabled = true;
                line.LookAtEntity = id;
                ParseLookAtOptions(tokens, 3, line, lineNumber, raw);
                return line;
            }

            string name = tokens[1];
            if (!IsLookAtName(name))
                throw new TasParseException(lineNumber, raw,
                    "look_at name must be letters, digits, '_' or '-' (an entity type such as coin, or an enemy such as v2 or filth)");
            // A purely numeric name is rejected so it cannot be mistaken for an entity id.
            bool allDigits = true;
            for (int i = 0; i < name.Length; i++)
                if (!char.IsDigit(name[i])) { allDigits = false; break; }
            if (allDigits)
                throw new TasParseException(lineNumber, raw,
                    "look_at name cannot be only digits; use 'look_at entity <id>' to aim at a specific ID");
            line.LookAtEnabled = true;
            line.LookAtName = name;
            ParseLookAtOptions(tokens, 2, line, lineNumber, raw);
            return line;
        }

        /// <summary>
        /// What may follow the target, starting at index: nothing, three offset numbers, or a
        /// hitbox name optionally followed by exactly three numbers. Example: "look_at v2 head 0 1
        /// 0".
        /// </summary>
        static void ParseLookAtOptions(string[] tokens, int index, TasFrameLine line, int lineNumber, string raw)
        {
            if (tokens.Length == index) return;

            // A number in the first slot must begin a full three-number offset, so "look_at coin
            // 5" is an error.
            if (IsLookAtOffsetToken(tokens[index]))
            {
                if (tokens.Length != index + 3)
                    throw new TasParseException(lineNumber, raw,
                        "look_at offset must be three numbers (world units)");
                SetLookAtOffsets(tokens, index, line, lineNumber, raw);
                return;
            }

            if (!IsLookAtName(tokens[index]))
                throw new TasParseException(lineNumber, raw,
                    "look_at hitbox must be letters, digits, '_' or '-' (for example head)");
            line.LookAtHitbox = tokens[index];

            // A hitbox alone is allowed; anything else after it must be exactly three numbers.
            if (tokens.Length == index + 1) return;
            if (tokens.Length != index + 4)
                throw new TasParseException(lineNumber, raw,
                    "look_at hitbox takes an optional offset of three numbers: look_at v2 head [ox oy oz]");
            SetLookAtOffsets(tokens, index + 1, line, lineNumber, raw);
        }

        /// <summary>
        /// Finite numbers only; NaN and infinity do not count as offsets.
        /// </summary>
        static bool IsLookAtOffsetToken(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) && !double.IsInfinity(value);
        }

        static void SetLookAtOffsets(string[] tokens, int index, TasFrameLine line, int lineNumber, string raw)
        {
            line.LookAtOffsetX = ParseLookAtOffset(tokens[index], lineNumber, raw);
            line.LookAtOffsetY = ParseLookAtOffset(tokens[index + 1], lineNumber, raw);
            line.LookAtOffsetZ = ParseLookAtOffset(tokens[index + 2], lineNumber, raw);
        }

        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        /// </summary>
        static bool IsLookAtName(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            }
            return true;
        }

        static double ParseLookAtOffset(string text, int lineNumber, string raw)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value))
                throw new TasParseException(lineNumber, raw,
                    "look_at offset must be three numbers (world units)");
            return value;
        }

        static void ParseCommands(TasFrameLine line, string commandColumn)
        {
            if (string.IsNullOrEmpty(commandColumn)) return;
            string[] parts = commandColumn.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string entry = parts[i].Trim();
                // Entries are trimmed and empty ones dropped: " a ; ;b" gives "a" and "b".
                if (entry.Length > 0) line.Commands.Add(entry);
            }
        }

        /// <summary>'once:' entries (case-insensitive, followed by any amount of whitespace)
        /// apply only on the framebulk's first executed tick. Returns true when the prefix was
        /// present; 'remainder' may be empty when the prefix had nothing after it.</summary>
        public static bool SplitOncePrefix(string command, out string remainder)
        {
            // Example: "ONCE:  jump" returns true with "jump"; null gives false with an empty
            // remainder.
            remainder = (command ?? string.Empty).Trim();
            if (!remainder.StartsWith("once:", StringComparison.OrdinalIgnoreCase))
                return false;
            remainder = remainder.Substring("once:".Length).Trim();
            return true;
        }

        /// <summary>Strips a trailing '#' or '//' comment.</summary>
        static string StripComment(string line)
        {
            // The earliest of "//" and "#" wins, and both cut even inside a field or command: "x
            // // y # z" becomes "x ".
            if (line == null) return string.Empty;
            int cut = line.Length;
            // The loop stops one short of the end because "//" needs two characters.
            for (int i = 0; i < line.Length - 1; i++)
            {
                if (line[i] == '/' && line[i + 1] == '/') { cut = i; break; }
            }
            int hash = line.IndexOf('#');
            if (hash >= 0 && hash < cut) cut = hash;
            return cut >= line.Length ? line : line.Substring(0, cut);
        }
    }
}
