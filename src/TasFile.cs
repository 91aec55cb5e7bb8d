/*
 * Represents one parsed TAS script line, which is either a framebulk or a special directive. A
 * framebulk holds autofuncs, buttons, yaw and pitch tokens, an optional frametime, a repeat count
 * and commands. A directive keeps its data in the kind-specific fields. TasFrameLine writes itself
 * back to script text through ToPipeLine and ToSpecialLine, copies itself through Clone, and tests
 * whether two framebulks behave alike through BehaviourEquals. ResolveAngle turns a token plus an
 * active TasChange into the angle for one tick, and the three small classes below hold an
 * in-progress change, a checkpoint position and a bake range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UltrakillTAS
{
    public sealed class TasFrameLine
    {
        /// <summary>
        /// Kind defaults to Framebulk and Count to 1, so a freshly constructed line is a one-tick
        /// framebulk with every angle left unchanged.
        /// </summary>
        public TasFrameKind Kind = TasFrameKind.Framebulk;

        public TasAutofuncs Autofuncs;
        public int Count = 1;
        public bool HasFrametimeOverride;
        /// <summary>
        /// Read only when HasFrametimeOverride is true; EffectiveFrametime, BehaviourEquals and
        /// ToPipeLine all test the flag before using this value.
        /// </summary>
        public double FrametimeOverride;
        public TasButtons Buttons;
        public AngleToken Yaw = AngleToken.Keep();
        public AngleToken Pitch = AngleToken.Keep();
        public AngleToken TargetYaw = AngleToken.Keep();
        public List<string> Commands = new List<string>();

        // Kind-specific payload
        public string SaveName = string.Empty;                   // save
        public int SeedValue;                                    // seed
        public double ChangeSeconds;                             // change yaw/pitch
        public string CheckpointLabel = string.Empty;            // norefresh label
        public bool LookAtEnabled;                               // look_at on/off
        public int LookAtEntity;                                 // look_at entity id
        public string LookAtName = string.Empty;                 // look_at target name
        public string LookAtHitbox = string.Empty;               // optional look_at hitbox
        public double LookAtOffsetX, LookAtOffsetY, LookAtOffsetZ; // look_at offset
        public bool LookAtIsPoint;                               // aim at a fixed world point
        public double LookAtPointX, LookAtPointY, LookAtPointZ;
        /// <summary>
        /// This resolved look_at state and LookAtAnnounced are not assigned in Clone, so a copy
        /// starts with an empty name, tick -1, id 0 and not announced.
        /// </summary>
        public string LookAtResolvedName = string.Empty;
        public int LookAtResolvedTick = -1;
        public int LookAtResolvedId;
        public bool LookAtAnnounced;
        public string BakeName = string.Empty;                   // bake_start name
        public string RecordFile = string.Empty;                 // record_video path
        public int SourceLine;                                   // line within the script

        public bool IsFramebulk=> Kind == TasFrameKind.Framebulk;

        /// <summary>
        /// A null TargetYaw counts as having no target, the same as a token marked Unchanged.
        /// </summary>
        public bool HasTargetYaw=> TargetYaw != null && !TargetYaw.Unchanged;

        public double EffectiveFrametime(double defaultFrametime)
        {
            return HasFrametimeOverride ? FrametimeOverride : defaultFrametime;
        }

        /// <summary>
        /// Value fields and strings are assigned directly, each AngleToken gets its own Clone, and
        /// Commands is filled into the copy's own new list, so changing the copy's command list
        /// leaves this line's list alone.
        /// </summary>
        public TasFrameLine Clone()
        {
            TasFrameLine copy = new TasFrameLine
            {
                Kind = Kind,
                Autofuncs = Autofuncs,
                Count = Count,
                HasFrametimeOverride = HasFrametimeOverride,
                FrametimeOverride = FrametimeOverride,
                Buttons = Buttons,
                Pitch = Pitch.Clone(),
                Yaw = Yaw.Clone(),
                TargetYaw = TargetYaw.Clone(),
                SaveName = SaveName,
                SeedValue = SeedValue,
                ChangeSeconds = ChangeSeconds,
                CheckpointLabel = CheckpointLabel,
                LookAtEnabled = LookAtEnabled,
                LookAtEntity = LookAtEntity,
                LookAtName = LookAtName,
                LookAtHitbox = LookAtHitbox,
                LookAtOffsetX = LookAtOffsetX,
                LookAtOffsetY = LookAtOffsetY,
                LookAtOffsetZ = LookAtOffsetZ,
                LookAtIsPoint = LookAtIsPoint,
                LookAtPointX = LookAtPointX,
                LookAtPointY = LookAtPointY,
                LookAtPointZ = LookAtPointZ,
                BakeName = BakeName,
                RecordFile = RecordFile,
                SourceLine = SourceLine
            };
            copy.Commands.AddRange(Commands);
            return copy;
        }

        /// <summary>
        /// Only two framebulks can be equal; Count and SourceLine are ignored, so "…|3|" and "…|5|"
        /// with the same inputs match. Any command on either side makes the result false.
        /// </summary>
        public bool BehaviourEquals(TasFrameLine other)
        {
            if (other == null)
            {
                return false;
            }

            if (Kind != TasFrameKind.Framebulk || other.Kind != TasFrameKind.Framebulk)
            {
                return false;
            }

            if (Autofuncs != other.Autofuncs)
            {
                return false;
            }

            if (Buttons != other.Buttons || HasFrametimeOverride != other.HasFrametimeOverride)
            {
                return false;
            }

            // The override values are compared only when both lines have the flag set, with a
            // 1e-12 tolerance for floating rounding.
            if (HasFrametimeOverride && Math.Abs(FrametimeOverride - other.FrametimeOverride) > 1e-12)
            {
                return false;
            }

            if (!AngleEquals(Pitch, other.Pitch) || !AngleEquals(Yaw, other.Yaw) || !AngleEquals(TargetYaw, other.TargetYaw))
            {
                return false;
            }

            return string.Equals(SaveName, other.SaveName, StringComparison.Ordinal)
                   && SeedValue == other.SeedValue
                   && Math.Abs(ChangeSeconds - other.ChangeSeconds) <= 1e-12
                   && Commands.Count == 0
                   && other.Commands.Count == 0;
        }

        /// <summary>
        /// Two null tokens are equal, and a null never equals a non-null. Otherwise Unchanged,
        /// IsDelta and Value (within 1e-9) must match, and the Raw text is not compared.
        /// </summary>
        private static bool AngleEquals(AngleToken a, AngleToken b)
        {
            if (a == null || b == null)
            {
                return ReferenceEquals(a, b);
            }

            if (a.Unchanged != b.Unchanged || a.IsDelta != b.IsDelta)
            {
                return false;
            }

            return Math.Abs(a.Value - b.Value) <= 1e-9;
        }

        /// <summary>
        /// An explicit token, or a missing change, wins over interpolation. Otherwise each tick
        /// covers frametime/timeLeft of the remaining gap. Example: Final 90, Seconds 1, StartTime
        /// 0, tickTime 0.5, frametime 0.1, previous 40 gives timeLeft 0.5 and 40 + 50·0.2 = 50.
        /// </summary>
        public static double ResolveAngle(AngleToken token, double previous, TasChange change, double tickTime, double frametime)
        {
            if (change == null || !token.Unchanged)
            {
                return token.Resolve(previous);
            }

            double timeLeft = change.Seconds - (tickTime - change.StartTime);
            // Once no more than one frame remains, the angle snaps to Final. The 1.0001 factor
            // keeps rounding error from leaving a tiny extra step on the last tick.
            if (timeLeft <= frametime * 1.0001)
            {
                return change.Final;
            }

            return previous + (change.Final - previous) * (frametime / timeLeft);
        }

        public string ToPipeLine()
        {
            if (Kind != TasFrameKind.Framebulk)
            {
                return ToSpecialLine();
            }

            StringBuilder builder = new StringBuilder(56);
            builder.Append(TasInputColumns.FormatAutofuncs(Autofuncs));
            builder.Append('|');
            builder.Append(TasInputColumns.FormatMovement(Buttons));
            builder.Append('|');
            builder.Append(TasInputColumns.FormatActions(Buttons));
            builder.Append('|');
            // "-" marks the column as using the default frametime.
            builder.Append(HasFrametimeOverride ? TasScript.FormatFrametime(FrametimeOverride) : "-");
            builder.Append('|');
            builder.Append(Yaw.Raw);
            builder.Append('|');
            builder.Append(Pitch.Raw);
            builder.Append('|');
            builder.Append(Count.ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
            // Commands go into the eighth column joined by "; ". The trailing pipe is written even
            // when there are none, so a framebulk always has seven separators.
            for (int i = 0; i < Commands.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append("; ");
                }
                builder.Append(Commands[i]);
            }
            return builder.ToString();
        }

        private string ToSpecialLine()
        {
            switch (Kind)
            {
                case TasFrameKind.Save: return "save " + SaveName;
                case TasFrameKind.Seed: return "seed " + SeedValue.ToString(CultureInfo.InvariantCulture);
                // Change directives read their target from Yaw.Value or Pitch.Value rather than
                // Raw, and write the duration with the frametime formatter.
                case TasFrameKind.ChangeYaw: return "change yaw to " + AngleToken.Format(Yaw.Value) + " over " + TasScript.FormatFrametime(ChangeSeconds) + " s";
                case TasFrameKind.ChangePitch: return "change pitch to " + AngleToken.Format(Pitch.Value) + " over " + TasScript.FormatFrametime(ChangeSeconds) + " s";
                case TasFrameKind.TargetYaw: return "target_yaw " + AngleToken.Format(TargetYaw.Value);
                // The label is optional; with an empty label the directive is written as bare
                // "norefresh".
                case TasFrameKind.Checkpoint: return CheckpointLabel.Length > 0 ? "norefresh " + CheckpointLabel : "norefresh";
                case TasFrameKind.FastForwardEnd: return "ff";
                case TasFrameKind.NoRefreshBreak: return "FFF";
                case TasFrameKind.BakeStart: return BakeName.Length > 0 ? "bake_start " + BakeName : "bake_start";
                case TasFrameKind.BakeEnd: return "bake_end";
                case TasFrameKind.RecordVideoStart: return "record_video " + RecordFile;
                case TasFrameKind.RecordVideoStop: return "record_video_stop";
                // Forms are tried in order: disabled, fixed world point, named target, then entity
                // id. An optional hitbox sits between the target and the three offsets.
                case TasFrameKind.LookAt:
                {
                    if (!LookAtEnabled)
                    {
                        return "look_at off";
                    }
                    if (LookAtIsPoint)
                    {
                        return "look_at " + AngleToken.Format(LookAtPointX) + " " + AngleToken.Format(LookAtPointY) + " " + AngleToken.Format(LookAtPointZ);
                    }
                    string hitbox = LookAtHitbox.Length > 0 ? " " + LookAtHitbox : string.Empty;
                    if (LookAtName.Length > 0)
                    {
                        return "look_at " + LookAtName + hitbox + " " + AngleToken.Format(LookAtOffsetX) + " " + AngleToken.Format(LookAtOffsetY) + " " + AngleToken.Format(LookAtOffsetZ);
                    }
                    return "look_at entity " + LookAtEntity.ToString(CultureInfo.InvariantCulture) + hitbox + " " + AngleToken.Format(LookAtOffsetX) + " " + AngleToken.Format(LookAtOffsetY) + " " + AngleToken.Format(LookAtOffsetZ);
                }
                // Framebulk never reaches here, and any kind with no case yields an empty line.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Framebulks get a trailing tick-count comment, for example Count 3 gives "   // 3 ticks"
        /// and Count 1 gives "   // 1 tick". Directives are returned unchanged.
        /// </summary>
        public string ToDisplayLine()
        {
            string pipe = ToPipeLine();
            if (Kind != TasFrameKind.Framebulk)
            {
                return pipe;
            }
            return pipe + "   // " + Count.ToString(CultureInfo.InvariantCulture) + " tick" + (Count == 1 ? string.Empty : "s");
        }
    }

    /// <summary>
    /// ResolveAngle uses Final, Seconds and StartTime, taking remaining time as Seconds minus the
    /// time elapsed since StartTime.
    /// </summary>
    public sealed class TasChange
    {
        public bool IsYaw;
        public double Final;
        public double Seconds;
        public int StartTick;
        public double StartTime;
    }

    /// <summary>
    /// Marks where a norefresh line sits in the script, as a line index and a tick, along with its
    /// label and a hash string.
    /// </summary>
    public sealed class TasCheckpoint
    {
        public int LineIndex;
        public int Tick;
        public string Label = string.Empty;
        public string Hash = string.Empty;
    }

    /// <summary>
    /// Describes one bake range by script line indices and ticks, plus a name, file name and hash.
    /// </summary>
    public sealed class TasBakeBlock
    {
        public int Index;
        public int StartLineIndex;
        public int EndLineIndex;
        public int StartTick;
        public int EndTick;
        public string Name = string.Empty;
        public string FileName = string.Empty;
        public string Hash = string.Empty;
        /// <summary>
        /// Plain difference of the two ticks, for example StartTick 100 and EndTick 160 give 60.
        /// </summary>
        public int TickCount=> EndTick - StartTick;
    }
}
