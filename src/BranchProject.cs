/*
 * Keeps a multi-branch TAS project in one JSON file and mirrors the active branch to a plain
 * script file beside it. Create or Open wraps a UktasProjectData in a BranchProject. Fork,
 * AddDivergentBranch and SwitchTo first fold the live script into the current active branch
 * through SyncActive. They then change ActiveBranchId, Save the JSON and rewrite the bridged file,
 * in that order. Refresh is the only place a branch's Script and its cached totals are set, so
 * they stay consistent and comparisons need no parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace UltrakillTAS
{
    // .uktasproj — one project file holding several branches.
    //
    // The format is JSON written with UnityEngine.JsonUtility so it can be opened
    // and diffed outside the game too. Each branch additionally keeps the exact
    // UKTAS text of its script; that serialized text is the unit actually loaded
    // and played, so nothing is re-created by JSON.

    [Serializable]
    public sealed class UktasBranch
    {
        /// <summary>
        /// Set from NewId as 32 hex digits. FindIn compares it with plain string equality, and an
        /// empty id never matches.
        /// </summary>
        public string Id = string.Empty;
        public string Name = string.Empty;
        /// <summary>
        /// Id of the branch that was active when this one was made; the root made by Create leaves
        /// it empty.
        /// </summary>
        public string ParentId = string.Empty;
        /// <summary>
        /// Tick where this branch splits from its parent. Fork clamps it into the script's tick
        /// range, while AddDivergentBranch only floors it at 0.
        /// </summary>
        public int ForkTick;
        public double ForkTime;
        /// <summary>
        /// Serialized UKTAS text. SwitchTo and Fork parse it back into a TasScript, and
        /// WriteBridged writes it unchanged.
        /// </summary>
        public string Script = string.Empty;
        /// <summary>
        /// Cached by Refresh together with Script and TotalTicks, so DeltaAgainstActive can compare
        /// branches without parsing.
        /// </summary>
        public double TotalSeconds;
        public int TotalTicks;
    }

    [Serializable]
    public sealed class UktasProjectData
    {
        /// <summary>
        /// Written into the JSON; Open neither reads nor checks it.
        /// </summary>
        public int Version = 1;
        public string Name = string.Empty;
        public string Author = string.Empty;
        public int Seed;
        public string TargetLevel = string.Empty;
        /// <summary>
        /// Open falls back to the first branch when this names no existing branch.
        /// </summary>
        public string ActiveBranchId = string.Empty;
        /// <summary>
        /// New branches are appended, and the default names "Branch N" count from this list's size.
        /// </summary>
        public List<UktasBranch> Branches = new List<UktasBranch>();
    }

    public sealed class BranchProject
    {
        public const string ProjectExtension = ".uktasproj";
        /// <summary>
        /// For a project at runs/p1.uktasproj, the bridged script is runs/p1-bridged.uktas.
        /// </summary>
        public const string BridgedSuffix = "-bridged.uktas";

        public UktasProjectData Data { get; private set; }
        public string ProjectPath { get; private set; }

        // Where the active branch of this project is written as a plain script.
        public string BridgedPath
        {
            // GetDirectoryName can return null for a root path; the empty fallback keeps
            // Path.Combine from throwing.
            get { return Path.Combine(Path.GetDirectoryName(ProjectPath) ?? string.Empty, BaseName + BridgedSuffix); }
        }

        public string BaseName
        {
            get { return Path.GetFileNameWithoutExtension(ProjectPath); }
        }

        public UktasBranch Active
        {
            // Null when ActiveBranchId names no branch. After Create or Open it always names one.
            get { return FindBranch(Data.ActiveBranchId); }
        }

        public IList<UktasBranch> Branches
        {
            // Returns the live list held in Data, so changes made through it are what Save writes.
            get { return Data.Branches; }
        }

        /// <summary>
        /// Private, so instances come only from Create or Open, which always supply a full path and
        /// at least one branch.
        /// </summary>
        private BranchProject(UktasProjectData data, string projectPath)
        {
            Data = data;
            ProjectPath = projectPath;
        }

        public static BranchProject Create(string projectPath, string name, string author, int seed, string targetLevel, TasScript initial)
        {
            if (initial == null)
            {
                throw new ArgumentNullException("initial");
            }

            UktasProjectData data = new UktasProjectData();
            // An empty or null name falls back to the file name, so runs/p1.uktasproj is named p1.
            data.Name = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(projectPath) : name;
            data.Author = author ?? string.Empty;
            data.Seed = seed;
            data.TargetLevel = targetLevel ?? string.Empty;

            UktasBranch root = new UktasBranch();
            root.Id = NewId();
            root.Name = "Main Route";
            data.Branches.Add(root);
            data.ActiveBranchId = root.Id;

            // Stores the full path so BridgedPath and Save keep pointing at the same folder if the
            // working directory changes.
            BranchProject project = new BranchProject(data, Path.GetFullPath(projectPath));
            // Refresh fills the root before Save, so the first JSON written already holds the
            // initial script and its totals.
            project.Refresh(root, initial);
            project.Save();
            project.WriteBridged();
            return project;
        }

        public static BranchProject Open(string projectPath)
        {
            string path = Path.GetFullPath(projectPath);
            UktasProjectData data = JsonUtility.FromJson<UktasProjectData>(File.ReadAllText(path));
            // A null result, a missing list and an empty list are all rejected, since Active could
            // then never resolve.
            if (data == null || data.Branches == null || data.Branches.Count == 0)
            {
                throw new InvalidDataException("Project has no branches: " + path);
            }
            if (FindIn(data, data.ActiveBranchId) == null)
            {
                data.ActiveBranchId = data.Branches[0].Id;
            }
            return new BranchProject(data, path);
        }

        public void Save()
        {
            // The second argument makes JsonUtility write indented, readable JSON.
            string json = JsonUtility.ToJson(Data, true);
            string directory = Path.GetDirectoryName(ProjectPath);
            // Creates the folder when it does not exist yet; a bare file name has no directory
            // part and skips this step.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ProjectPath, json);
        }

        public void WriteBridged()
        {
            UktasBranch active = Active;
            if (active == null)
            {
                throw new InvalidOperationException("No active branch.");
            }
            // Overwrites the bridged file with the exact stored text of the active branch.
            File.WriteAllText(BridgedPath, active.Script);
        }

        // Folds the live script back into the active branch.
        public void SyncActive(TasScript live)
        {
            UktasBranch branch = Active;
            // Both a missing active branch and a null live script are ignored without error.
            if (branch == null || live == null)
            {
                return;
            }
            Refresh(branch, live);
        }

        // New branch holding the current branch's frames up to `tick`; it becomes
        // the active branch.
        public UktasBranch Fork(string name, TasScript live, int tick, out TasScript forkedScript)
        {
            if (live == null)
            {
                throw new ArgumentNullException("live");
            }
            // Captured before SyncActive so the new branch records the branch it was copied from.
            UktasBranch parent = Active;
            if (parent == null)
            {
                throw new InvalidOperationException("No active branch.");
            }

            // Fold the current state in before copying the prefix out of it.
            SyncActive(live);

            // The prefix is cut from a script parsed out of live's text; live itself is never
            // passed to TruncateAtTick.
            TasScript script = TasScript.Parse(live.Serialize(), name ?? "branch");
            // With 500 total ticks, a request for 620 becomes 500 and -3 becomes 0. The inner Max
            // keeps the upper bound from falling below 0.
            tick = Mathf.Clamp(tick, 0, Mathf.Max(0, script.TotalTicks));
            script.TruncateAtTick(tick);

            UktasBranch branch = new UktasBranch();
            branch.Id = NewId();
            // The count is taken before Add, so with two branches already present the default name
            // is "Branch 3".
            branch.Name = string.IsNullOrEmpty(name) ? "Branch " + (Data.Branches.Count + 1) : name;
            branch.ParentId = parent.Id;
            branch.ForkTick = tick;
            // Reads the time from live, whose full script still covers the fork tick.
            branch.ForkTime = live.TimeAtTick(tick);
            Refresh(branch, script);

            Data.Branches.Add(branch);
            // The new branch becomes active before Save and WriteBridged, so the bridged file then
            // holds the truncated script.
            Data.ActiveBranchId = branch.Id;
            Save();
            WriteBridged();

            // Parsed from the stored text, so the caller plays exactly what was saved.
            forkedScript = TasScript.Parse(branch.Script, branch.Name);
            return branch;
        }

        // Add an alternative branch that keeps the full script. Unlike Fork(),
        // this does not truncate; forkTick only records where it diverges.
        public UktasBranch AddDivergentBranch(string name, TasScript live, TasScript full, int forkTick)
        {
            if (full == null)
            {
                throw new ArgumentNullException("full");
            }
            UktasBranch parent = Active;
            if (parent == null)
            {
                throw new InvalidOperationException("No active branch.");
            }

            // When live is null, the full script is what gets folded into the parent.
            SyncActive(live ?? full);

            UktasBranch branch = new UktasBranch();
            branch.Id = NewId();
            branch.Name = string.IsNullOrEmpty(name) ? "Branch " + (Data.Branches.Count + 1) : name;
            branch.ParentId = parent.Id;
            branch.ForkTick = Mathf.Max(0, forkTick);
            // Uses the same floored tick as ForkTick, so a fork tick of -5 records the time at
            // tick 0.
            branch.ForkTime = full.TimeAtTick(Mathf.Max(0, forkTick));
            Refresh(branch, full);

            Data.Branches.Add(branch);
            Data.ActiveBranchId = branch.Id;
            Save();
            WriteBridged();
            return branch;
        }

        public TasScript SwitchTo(string branchId, TasScript live)
        {
            UktasBranch target = FindBranch(branchId);
            if (target == null)
            {
                throw new KeyNotFoundException("No branch with id " + branchId);
            }

            // Syncing before ActiveBranchId changes sends the live edits to the outgoing branch,
            // not to the target.
            SyncActive(live);
            Data.ActiveBranchId = target.Id;
            Save();
            WriteBridged();
            return TasScript.Parse(target.Script, target.Name);
        }

        public void Rename(string branchId, string name)
        {
            UktasBranch target = FindBranch(branchId);
            // Unknown ids and empty names are ignored without saving.
            if (target != null && !string.IsNullOrEmpty(name))
            {
                target.Name = name;
                Save();
            }
        }

        public UktasBranch FindBranch(string id)
        {
            return FindIn(Data, id);
        }

        // Seconds the branch's total differs from the active branch's: positive
        // means it is slower.
        public double DeltaAgainstActive(UktasBranch branch)
        {
            UktasBranch active = Active;
            if (active == null || branch == null)
            {
                return 0.0;
            }
            // An active total of 61.5 s against a branch total of 60.2 s gives -1.3, meaning the
            // branch is faster.
            return branch.TotalSeconds - active.TotalSeconds;
        }

        public static string FormatDelta(double seconds)
        {
            // Values that would print as zero at six decimals get the ±0 form instead of a signed
            // zero, e.g. 2.5e-7 or -4e-7.
            if (Math.Abs(seconds) < 5e-07)
            {
                return "±0.000000 s";
            }
            // Only positives get an explicit "+", because negatives already carry their minus
            // sign. For example, -1.25 gives "-1.250000 s", and invariant culture keeps the
            // decimal point a period.
            return (seconds > 0.0 ? "+" : string.Empty)
                + seconds.ToString("0.000000", CultureInfo.InvariantCulture)
                + " s";
        }

        /// <summary>
        /// Script and both totals are always written together here, so the cached totals never
        /// drift from the text.
        /// </summary>
        private void Refresh(UktasBranch branch, TasScript script)
        {
            branch.Script = script.Serialize();
            branch.TotalSeconds = script.TotalTime;
            branch.TotalTicks = script.TotalTicks;
        }

        private static UktasBranch FindIn(UktasProjectData data, string id)
        {
            // An empty id returns null before the list is scanned, and null entries in the list
            // are skipped.
            if (string.IsNullOrEmpty(id) || data.Branches == null)
            {
                return null;
            }
            for (int i = 0; i < data.Branches.Count; i++)
            {
                if (data.Branches[i] != null && data.Branches[i].Id == id)
                {
                    return data.Branches[i];
                }
            }
            return null;
        }

        private static string NewId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }
    }
}
