/*
 * Stand-in for the version-control client (an outside host this machine lacks): `cm merge`. It
 * compares the source changeset and the workspace's items with their nearest common ancestor,
 * item by item (an item keeps its id, and so its identity, through moves). Each change made on the
 * source alone is applied; the conflicts are the same new name added on both sides (evil twin), an
 * item changed on one side and deleted on the other, and an item moved to two places. Contents
 * changed on both sides take the source. Interactively each conflict is asked about (1 keeps the
 * destination, 2 takes the source, 3 and a name renames); in machine-readable form the changes
 * are records, a conflict is resolved by its record number, and --mergeresultfile and
 * --solvedconflictsfile hold that state between calls. --merge applies the result to the
 * workspace and leaves the merge pending until the next check-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CmStandIn
{
    /// <summary>
    /// Run opens the workspace, resolves the source to a changeset and finds the nearest common
    /// ancestor through Ancestors. Compute then sorts every item id into an Op by comparing its
    /// base, source and destination revisions. Interactive runs print each Op and, with --merge,
    /// ask how to resolve each conflict. RunMachineReadable instead prints records and reads or
    /// writes resolutions through files. Apply rebuilds each item's path from item ids and parent
    /// ids, writes the result to the workspace and records the source as a pending merge.
    /// </summary>
    static class MergeCommand
    {
        enum Kind
        {
            Add, Delete, Move, Change, FileConflict, DiscardedDelete,
            EvilTwin, ChangeDelete, DeleteChange, DivergentMove
        }

        class Op
        {
            internal Kind Kind;
            internal int ItemId;
            internal Revision Base;
            internal Revision Src;
            internal Revision Dst;
            internal string Resolution = "source";
            internal string NewName;

            internal bool IsConflict
            {
                get { return Kind >= Kind.EvilTwin; }
            }
        }

        internal static int Run(Context c)
        {
            List<string> positionals = c.Positionals;
            if (positionals.Count == 0)
                throw new CmException("Usage: cm merge <branch | cs:N> [<path>] [--merge]");

            Wk wk = Wk.Open(c.Dir);
            long source = GetSource(wk.Rep, positionals[0]);
            long ancestor = FindAncestor(wk.Rep, source, wk.State.Changeset);
            string cmPath = positionals.Count > 1 ? positionals[1] : "/";

            List<Op> ops = ancestor == source ? new List<Op>() : Compute(
                ancestor < 0 ? new Dictionary<int, Revision>() : wk.Rep.GetChangeset(ancestor).Tree,
                wk.Rep.GetChangeset(source).Tree, wk.State.Items, cmPath);

            if (c.Flag("--machinereadable"))
                return RunMachineReadable(c, wk, ops, source, ancestor);

            if (ops.Count == 0)
            {
                c.WriteLine("No merges detected");
                return 0;
            }

            bool bMerge = c.Flag("--merge");
            foreach (Op op in ops)
            {
                PrintOp(c, op);
                if (op.IsConflict && bMerge)
                    AskResolution(c, op);
            }

            if (bMerge)
                Apply(c, wk, ops, source);

            return 0;
        }

        static long GetSource(Repository rep, string spec)
        {
            if (spec.StartsWith("cs:"))
                return rep.GetChangeset(long.Parse(spec.Substring(3))).Id;

            return rep.GetBranch(spec).Head;
        }

        // The nearest changeset that both reach through their parents and merge sources: a common
        // ancestor that is no ancestor of another common one.
        static long FindAncestor(Repository rep, long source, long destination)
        {
            HashSet<long> common = Ancestors(rep, source);
            common.IntersectWith(Ancestors(rep, destination));

            List<long> nearest = common.Where(cs => !common.Any(other =>
                other != cs && Ancestors(rep, other).Contains(cs))).ToList();

            // When several nearest ancestors remain, the highest changeset id is taken, whereas
            // the real client builds a recursive ancestor from all of them.
            return nearest.Count == 0 ? -1 : nearest.Max();
        }

        static HashSet<long> Ancestors(Repository rep, long changeset)
        {
            HashSet<long> result = new HashSet<long>();
            Queue<long> pending = new Queue<long>();
            pending.Enqueue(changeset);
            while (pending.Count > 0)
            {
                long cs = pending.Dequeue();
                if (cs >= 0 && result.Add(cs))
                    foreach (long parent in rep.GetParents(cs))
                        pending.Enqueue(parent);
            }

            return result;
        }

        static List<Op> Compute(Dictionary<int, Revision> baseTree, Dictionary<int, Revision> src,
            Dictionary<int, Revision> dst, string cmPath)
        {
            List<Op> result = new List<Op>();
            IEnumerable<int> ids = baseTree.Keys.Union(src.Keys).Union(dst.Keys);

            foreach (int id in ids.OrderBy(i => i))
            {
                Op op = new Op();
                op.ItemId = id;
                baseTree.TryGetValue(id, out op.Base);
                src.TryGetValue(id, out op.Src);
                dst.TryGetValue(id, out op.Dst);

                if (cmPath != "/" && !new[] { op.Base, op.Src, op.Dst }.Any(r => r != null &&
                    (r.Path == cmPath || Wk.IsBelow(r.Path, cmPath))))
                    continue;

                if (Classify(op, baseTree, src, dst))
                    result.Add(op);
            }

            return result;
        }

        static bool Classify(Op op, Dictionary<int, Revision> baseTree,
            Dictionary<int, Revision> src, Dictionary<int, Revision> dst)
        {
            if (op.Base == null)
            {
                if (op.Src == null || op.Dst != null)
                    return false;

                Revision twin = dst.Values.FirstOrDefault(d => !baseTree.ContainsKey(d.ItemId) &&
                    !src.ContainsKey(d.ItemId) && d.Name == op.Src.Name &&
                    ParentId(dst, d) == ParentId(src, op.Src));
                op.Kind = twin == null ? Kind.Add : Kind.EvilTwin;
                op.Dst = twin;
                return true;
            }

            bool bSrcChanged = op.Src != null && IsChanged(op.Base, op.Src);
            bool bDstChanged = op.Dst != null && IsChanged(op.Base, op.Dst);

            if (op.Src == null)
            {
                op.Kind = op.Dst == null ? Kind.DiscardedDelete :
                    bDstChanged ? Kind.DeleteChange : Kind.Delete;
                return true;
            }

            if (op.Dst == null)
            {
                op.Kind = Kind.ChangeDelete;
                return bSrcChanged;
            }

            bool bSrcMoved = IsMoved(baseTree, op.Base, src, op.Src);
            bool bDstMoved = IsMoved(baseTree, op.Base, dst, op.Dst);
            if (bSrcMoved && bDstMoved && (op.Src.Name != op.Dst.Name || ParentId(src, op.Src) != ParentId(dst, op.Dst)))
            {
                op.Kind = Kind.DivergentMove;
                return true;
            }

            bool bSameContent = !op.Src.IsDir && op.Src.Content.SequenceEqual(op.Dst.Content);
            if (bSrcChanged && !bSameContent)
            {
                // A file changed on both sides becomes FileConflict, and Apply copies the source
                // revision just as it does for Change, whereas the real client merges the two
                // contents.
                op.Kind = bDstChanged ? Kind.FileConflict : Kind.Change;
                return true;
            }

            op.Kind = Kind.Move;
            return bSrcMoved && !bDstMoved;
        }

        static bool IsChanged(Revision baseRev, Revision rev)
        {
            return !rev.IsDir && rev.RevId != baseRev.RevId && !rev.Content.SequenceEqual(baseRev.Content);
        }

        static bool IsMoved(Dictionary<int, Revision> baseTree, Revision baseRev,
            Dictionary<int, Revision> tree, Revision rev)
        {
            return rev.Name != baseRev.Name || ParentId(tree, rev) != ParentId(baseTree, baseRev);
        }

        // The item id of the directory holding an item: 0 for the root, -1 when it is missing.
        static int ParentId(Dictionary<int, Revision> tree, Revision rev)
        {
            string parent = Wk.Parent(rev.Path);
            if (parent == "/")
                return 0;

            Revision dir = tree.Values.FirstOrDefault(r => r.Path == parent);
            return dir == null ? -1 : dir.ItemId;
        }

        static void PrintOp(Context c, Op op)
        {
            switch (op.Kind)
            {
                case Kind.Add:
                    c.WriteLine("The item {0} has been added on source and will be added as result of the merge", op.Src.Path);
                    break;
                case Kind.Delete:
                    c.WriteLine("The item {0} has been deleted on source and will be deleted as result of the merge", op.Dst.Path);
                    break;
                case Kind.Move:
                    c.WriteLine("The item {0} has been moved to {1} on source and will be moved as result of the merge", op.Dst.Path, op.Src.Path);
                    break;
                case Kind.Change:
                case Kind.FileConflict:
                    c.WriteLine("The file {0} was modified on source and will replace the destination version", op.Src.Path);
                    break;
                case Kind.DiscardedDelete:
                    c.WriteLine("The item {0} was deleted on source but it has been discarded during merge because it was already deleted on destination", op.Base.Path);
                    break;
                case Kind.EvilTwin:
                    PrintConflict(c, "Evil twin conflict", "Added " + op.Src.Path, "Added " + op.Dst.Path);
                    break;
                case Kind.ChangeDelete:
                    PrintConflict(c, "Change/Delete conflict", "Modified " + op.Src.Path, "Deleted " + op.Base.Path);
                    break;
                case Kind.DeleteChange:
                    PrintConflict(c, "Delete/Change conflict", "Deleted " + op.Base.Path, "Modified " + op.Dst.Path);
                    break;
                case Kind.DivergentMove:
                    PrintConflict(c, "Divergent move conflict",
                        string.Format("Moved from {0} to {1}", op.Base.Path, op.Src.Path),
                        string.Format("Moved from {0} to {1}", op.Base.Path, op.Dst.Path));
                    break;
            }
        }

        static void PrintConflict(Context c, string name, string source, string destination)
        {
            c.WriteLine(name);
            c.WriteLine("Source: {0}", source);
            c.WriteLine("Destination: {0}", destination);
        }

        static bool IsResolvable(Op op)
        {
            return op.IsConflict || op.Kind == Kind.FileConflict;
        }

        static bool CanRename(Op op)
        {
            return op.Kind == Kind.EvilTwin || op.Kind == Kind.DivergentMove;
        }

        static void AskResolution(Context c, Op op)
        {
            List<string> options = new List<string> { "Keep the destination", "Take the source" };
            if (CanRename(op))
                options.Add("Rename the source");

            string answer = c.Ask("How do you want to resolve this conflict?", options.ToArray());
            if (answer == "3" && CanRename(op))
            {
                op.Resolution = "rename";
                op.NewName = c.Ask("Write the new name for the item:");
                return;
            }

            if (answer != "1" && answer != "2")
                throw new CmException(string.Format("The answer '{0}' is not a valid option.", answer));

            op.Resolution = answer == "1" ? "destination" : "source";
        }

        /// <summary>
        /// Makes the workspace's items and files the merge's result and leaves the merge pending.
        /// </summary>
        static void Apply(Context c, Wk wk, List<Op> ops, long source)
        {
            Dictionary<int, Revision> src = wk.Rep.GetChangeset(source).Tree;
            Dictionary<int, Revision> dst = wk.State.Items;

            // Every item of the result, with the directory that holds it and its name.
            Dictionary<int, Revision> revs = dst.ToDictionary(p => p.Key, p => p.Value.Clone());
            Dictionary<int, int> parents = dst.ToDictionary(p => p.Key, p => ParentId(dst, p.Value));

            foreach (Op op in ops.Where(o => o.Resolution != "destination"))
            {
                int id = op.ItemId;
                switch (op.Kind)
                {
                    case Kind.Delete:
                    case Kind.DeleteChange:
                        revs.Remove(id);
                        break;
                    case Kind.EvilTwin:
                        if (op.Resolution == "source")
                            revs.Remove(op.Dst.ItemId);
                        Place(revs, parents, op.Src.Clone(), ParentId(src, op.Src), op.NewName);
                        break;
                    case Kind.Add:
                    case Kind.ChangeDelete:
                        Place(revs, parents, op.Src.Clone(), ParentId(src, op.Src), op.NewName);
                        break;
                    case Kind.Move:
                    case Kind.DivergentMove:
                        Place(revs, parents, revs[id], ParentId(src, op.Src), op.NewName ?? op.Src.Name);
                        break;
                    case Kind.Change:
                    case Kind.FileConflict:
                        Revision changed = op.Src.Clone();
                        changed.Path = revs[id].Path;
                        revs[id] = changed;
                        break;
                }
            }

            Dictionary<int, Revision> result = new Dictionary<int, Revision>();
            foreach (int id in revs.Keys)
            {
                string path = GetPath(revs, parents, id);
                if (path == null)
                    continue;

                Revision rev = revs[id].Clone();
                rev.Path = path;
                result[id] = rev;
            }

            Updater.Materialize(c, wk, result, new List<int>());
            if (!wk.State.PendingMerges.Contains(source))
                wk.State.PendingMerges.Add(source);
            File.AppendAllText(Path.Combine(Path.Combine(wk.Root, ".plastic"), "plastic.merges"),
                string.Format("cs:{0}\n", source));
            wk.Save();
        }

        static void Place(Dictionary<int, Revision> revs, Dictionary<int, int> parents,
            Revision rev, int parentId, string name)
        {
            if (name != null)
                rev.Path = Wk.Parent(rev.Path) + (Wk.Parent(rev.Path) == "/" ? "" : "/") + name;

            revs[rev.ItemId] = rev;
            parents[rev.ItemId] = parentId;
        }

        // The item's path in the result, or null when the directory holding it is gone.
        static string GetPath(Dictionary<int, Revision> revs, Dictionary<int, int> parents, int id)
        {
            string path = string.Empty;
            for (int depth = 0; id != 0; depth++)
            {
                Revision rev;
                if (!revs.TryGetValue(id, out rev) || depth > revs.Count)
                    return null;

                path = "/" + rev.Name + path;
                id = parents[id];
            }

            return path;
        }

        static int RunMachineReadable(Context c, Wk wk, List<Op> ops, long source, long ancestor)
        {
            string start = c.Option("--startlineseparator") ?? string.Empty;
            string end = c.Option("--endlineseparator") ?? "\n";
            string field = c.Option("--fieldseparator") ?? " ";
            string resultFile = c.Option("--mergeresultfile");
            string solvedFile = c.Option("--solvedconflictsfile");

            c.Out.Append(start + "SOURCE" + field + wk.Spec(source) + end);
            c.Out.Append(start + "BASE" + field + (ancestor < 0 ? "none" : wk.Spec(ancestor)) + end);
            c.Out.Append(start + "DESTINATION" + field + wk.Spec(wk.State.Changeset) + end);

            List<string> records = new List<string>();
            for (int i = 0; i < ops.Count; i++)
            {
                Op op = ops[i];
                string record = string.Join(field, new string[] {
                    (i + FIRST_RECORD).ToString(), RecordKind(op.Kind, field) + PathOf(op.Src ?? op.Base),
                    PathOf(op.Dst ?? op.Base) });
                records.Add(record);
                c.Out.Append(start + record + end);
            }

            if (resultFile != null)
                File.WriteAllLines(c.FullPath(resultFile), records);

            Dictionary<int, string[]> solved = ReadSolved(c, solvedFile);
            if (c.Flag("--resolveconflict"))
            {
                int index = int.Parse(c.Option("--conflict") ?? "-1");
                string option = c.Option("--resolutionoption");
                if (index < FIRST_RECORD || index >= FIRST_RECORD + ops.Count || !IsResolvable(ops[index - FIRST_RECORD]))
                    throw new CmException(string.Format("There is no conflict {0} to resolve.", index));
                if (option != "source" && option != "destination" && option != "rename" ||
                    option == "rename" && (!CanRename(ops[index - FIRST_RECORD]) || c.Option("--resolutioninfo") == null))
                    throw new CmException(string.Format("The resolution '{0}' does not fit conflict {1}.", option, index));

                solved[index] = new string[] { option, c.Option("--resolutioninfo") };
                if (solvedFile != null)
                    File.WriteAllLines(c.FullPath(solvedFile),
                        solved.Select(s => string.Format("{0} {1} {2}", s.Key, s.Value[0], s.Value[1])));
            }

            if (!c.Flag("--merge"))
                return 0;

            for (int i = 0; i < ops.Count; i++)
            {
                string[] resolution;
                if (!IsResolvable(ops[i]) ||
                    !solved.TryGetValue(i + FIRST_RECORD, out resolution) && !ops[i].IsConflict)
                    continue;

                if (resolution == null)
                {
                    if (c.Flag("--resolveconflict"))
                        return 0;
                    throw new CmException(string.Format("The conflict {0} is not resolved.", i + FIRST_RECORD));
                }

                ops[i].Resolution = resolution[0];
                ops[i].NewName = resolution[0] == "rename" ? resolution[1] : null;
            }

            Apply(new Context(new List<string>(), c.Dir, null), wk, ops, source);
            return 0;
        }

        static Dictionary<int, string[]> ReadSolved(Context c, string solvedFile)
        {
            Dictionary<int, string[]> result = new Dictionary<int, string[]>();
            if (solvedFile == null || !File.Exists(c.FullPath(solvedFile)))
                return result;

            foreach (string line in File.ReadAllLines(c.FullPath(solvedFile)))
            {
                string[] fields = line.Split(new char[] { ' ' }, 3);
                if (fields.Length == 3)
                    result[int.Parse(fields[0])] = new string[] { fields[1], fields[2] };
            }

            return result;
        }

        static string PathOf(Revision rev)
        {
            return rev == null ? string.Empty : rev.Path;
        }

        static string RecordKind(Kind kind, string field)
        {
            switch (kind)
            {
                case Kind.Add: return "APPLY" + field + "ADD" + field;
                case Kind.Move: return "APPLY" + field + "MV" + field;
                case Kind.Delete: return "APPLY" + field + "RM" + field;
                case Kind.Change: return "FILE_SRC" + field;
                case Kind.FileConflict: return "FILE_CONFLICT" + field;
                case Kind.DiscardedDelete: return "DISCARDED" + field + "RM" + field;
                case Kind.EvilTwin: return "DIR_CONFLICT" + field + "EVIL_TWIN" + field;
                case Kind.ChangeDelete: return "DIR_CONFLICT" + field + "CHANGE_DELETE" + field;
                case Kind.DeleteChange: return "DIR_CONFLICT" + field + "DELETE_CHANGE" + field;
                default: return "DIR_CONFLICT" + field + "DIVERGENT_MOVE" + field;
            }
        }

        // Records are numbered as the output shows them: after the text before the first record
        // and the three header records.
        const int FIRST_RECORD = 4;
    }
}
