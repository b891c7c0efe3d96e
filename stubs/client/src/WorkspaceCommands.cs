/*
 * Stand-in for the version-control client (an outside host this machine lacks): the commands on
 * workspaces, their selectors and their items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CmStandIn
{
    static class WorkspaceCommands
    {
        const string CANNOT_SWITCH_WITH_CHANGES = "Cannot perform the switch to branch/label/changeset/shelve since there are pending changes. Please review the pending changes and retry the operation again.";

        static string RegistryPath
        {
            get { return Path.Combine(Store.ClientDir, "plastic.workspaces"); }
        }

        internal static int MakeWorkspace(Context c)
        {
            List<string> positionals = c.Positionals;
            if (positionals.Count < 2)
                throw new CmException("Usage: cm mkworkspace <name> <path>");

            string name = positionals[0];
            string path = c.FullPath(positionals[1]);
            if (FindRegistered(name) != null)
                throw new CmException(string.Format("The workspace {0} already exists.", name));

            ServerState server = Store.OpenServer();
            WorkspaceState state = new WorkspaceState();
            state.Name = name;
            state.Branch = "/main";

            string repository = c.Option("--repository");
            if (repository != null)
                state.Repository = server.GetRepository(repository).Name;

            string selectorFile = c.Option("--selector");
            if (selectorFile != null)
            {
                Selector selector = Selector.Read(c.FullPath(selectorFile));
                state.Repository = server.GetRepository(selector.Repository).Name;
                state.Branch = selector.Branch;
                state.PinnedChangeset = selector.Changeset;
            }

            Directory.CreateDirectory(path);
            Store.SaveWorkspace(path, state);
            string registry = File.Exists(RegistryPath) ? File.ReadAllText(RegistryPath) : string.Empty;
            if (registry.Length > 0 && !registry.EndsWith("\n"))
                registry += "\n";
            File.WriteAllText(RegistryPath, registry + string.Format("{0} {1}\n", name, path));

            c.WriteLine("Workspace {0} has been correctly created", name);
            return 0;
        }

        static string FindRegistered(string name)
        {
            if (name.StartsWith("wk:"))
                name = name.Substring(3);
            int at = name.IndexOf('@');
            if (at > 0)
                name = name.Substring(0, at);

            if (!File.Exists(RegistryPath))
                return null;

            foreach (string line in File.ReadAllLines(RegistryPath))
            {
                int blank = line.IndexOf(' ');
                if (blank > 0 && line.Substring(0, blank) == name)
                    return line.Substring(blank + 1);
            }

            return null;
        }

        class Selector
        {
            internal string Repository;
            internal string Branch = "/main";
            internal long Changeset = -1;

            internal static Selector Read(string file)
            {
                string text = File.ReadAllText(file);
                Selector result = new Selector();

                Match repository = Regex.Match(text, "\\b(?:repository|rep)\\s*\"([^\"]*)\"");
                if (!repository.Success)
                    throw new CmException("The selector names no repository.");
                result.Repository = repository.Groups[1].Value;

                Match branch = Regex.Match(text, "\\b(?:smartbranch|branch|br)\\s*\"([^\"]*)\"");
                if (branch.Success)
                    result.Branch = Names.Branch(branch.Groups[1].Value);

                Match changeset = Regex.Match(text, "\\bchangeset\\s*\"(\\d+)\"");
                if (changeset.Success)
                    result.Changeset = long.Parse(changeset.Groups[1].Value);

                return result;
            }
        }

        internal static int SetSelector(Context c)
        {
            string file = c.Option("--file");
            if (file == null)
                throw new CmException("Usage: cm setselector --file=<file> [<wk spec>]");

            Selector selector = Selector.Read(c.FullPath(file));

            string wkPath = c.Dir;
            if (c.Positionals.Count > 0)
            {
                wkPath = FindRegistered(c.Positionals[0]);
                if (wkPath == null)
                    throw new CmException(string.Format("The workspace {0} does not exist.", c.Positionals[0]));
            }

            if (!c.Flag("--silent"))
            {
                c.WriteLine("Performing switch operation...");
                c.WriteLine("Searching for changed items in the workspace...");
                c.WriteLine("Setting the new selector...");
                c.WriteLine("Plastic is updating your workspace. Wait a moment, please...");
            }

            return Switch(c, Wk.OpenAny(wkPath), selector.Repository, selector.Branch, selector.Changeset);
        }

        internal static int SwitchToBranch(Context c)
        {
            if (c.Positionals.Count == 0)
                throw new CmException("Usage: cm stb <branch>");

            Wk wk = Wk.Open(c.Dir);
            return Switch(c, wk, wk.Rep.Name, c.Positionals[0], -1);
        }

        static int Switch(Context c, Wk wk, string repository, string branch, long changeset)
        {
            if (wk.Rep != null && Changes.GetPending(wk).Count > 0)
                throw new CmException(CANNOT_SWITCH_WITH_CHANGES);

            Repository newRep = wk.Server.GetRepository(repository);
            Branch newBranch = newRep.GetBranch(branch);

            if (wk.Rep != newRep)
            {
                if (wk.Rep != null)
                    Updater.Materialize(c, wk, new Dictionary<int, Revision>(), new List<int>());
                wk.Rep = newRep;
                wk.State.Repository = newRep.Name;
                wk.State.Changeset = -1;
                wk.State.Items.Clear();
            }

            wk.State.Branch = newBranch.Name;
            wk.State.PinnedChangeset = changeset;

            return Updater.UpdateTo(c, wk, changeset >= 0 ? newRep.GetChangeset(changeset).Id : newBranch.Head);
        }

        internal static int Update(Context c)
        {
            Wk wk = Wk.Open(c.Positionals.Count > 0 ? c.FullPath(c.Positionals[0]) : c.Dir);
            long target = wk.State.PinnedChangeset >= 0 ?
                wk.State.PinnedChangeset : wk.Rep.GetBranch(wk.State.Branch).Head;

            return Updater.UpdateTo(c, wk, target);
        }

        internal static int Add(Context c)
        {
            Wk wk = Wk.Open(c.Dir);

            foreach (string arg in c.Positionals)
            {
                string path = c.FullPath(arg);
                if (!File.Exists(path) && !Directory.Exists(path))
                    throw new CmException(string.Format("The item {0} does not exist.", path));

                if (wk.ItemAt(wk.ToCm(path)) != null)
                    throw new CmException(string.Format("The item {0} is already controlled.", path));

                AddWithParents(wk, wk.ToCm(path));
                c.WriteLine("Item {0} was correctly added", path);
            }

            wk.Save();
            return 0;
        }

        static void AddWithParents(Wk wk, string cmPath)
        {
            string parent = Wk.Parent(cmPath);
            if (parent != "/" && wk.ItemAt(parent) == null)
                AddWithParents(wk, parent);

            Revision item = new Revision();
            item.ItemId = wk.Rep.NextItemId++;
            item.Path = cmPath;
            item.IsDir = Directory.Exists(wk.ToDisk(cmPath));
            item.RevId = -1;
            item.Changeset = -1;
            wk.State.Items[item.ItemId] = item;
        }

        internal static int CheckOut(Context c)
        {
            Wk wk = Wk.Open(c.Dir);

            foreach (string arg in c.Positionals)
            {
                Revision item = wk.Controlled(c.FullPath(arg));
                if (!wk.State.CheckedOut.Contains(item.ItemId))
                    wk.State.CheckedOut.Add(item.ItemId);
                c.WriteLine("Item {0} was correctly checked out", c.FullPath(arg));
            }

            wk.Save();
            return 0;
        }

        internal static int Remove(Context c)
        {
            Wk wk = Wk.Open(c.Dir);

            foreach (string arg in c.Positionals)
            {
                string path = c.FullPath(arg);
                foreach (Revision item in wk.Subtree(wk.Controlled(path)))
                {
                    wk.State.Items.Remove(item.ItemId);
                    wk.State.CheckedOut.Remove(item.ItemId);
                }

                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                Updater.DeleteFile(path);

                c.WriteLine("Item {0} was correctly removed", path);
            }

            wk.Save();
            return 0;
        }

        internal static int Move(Context c)
        {
            List<string> positionals = c.Positionals;
            if (positionals.Count < 2)
                throw new CmException("Usage: cm mv <source> <destination>");

            Wk wk = Wk.Open(c.Dir);
            string src = c.FullPath(positionals[0]);
            string dst = c.FullPath(positionals[1]);
            Revision item = wk.Controlled(src);
            string srcCm = item.Path;
            string dstCm = wk.ToCm(dst);

            if (wk.ItemAt(dstCm) != null)
                throw new CmException(string.Format("The item {0} already exists.", dst));

            string dstParent = Wk.Parent(dstCm);
            if (dstParent != "/" && (wk.ItemAt(dstParent) == null || !wk.ItemAt(dstParent).IsDir))
                throw new CmException(string.Format("The directory {0} is not controlled.", wk.ToDisk(dstParent)));

            foreach (Revision moved in wk.Subtree(item))
                moved.Path = dstCm + moved.Path.Substring(srcCm.Length);

            if (Directory.Exists(src))
                Directory.Move(src, dst);
            else if (File.Exists(src))
                File.Move(src, dst);

            wk.Save();
            c.WriteLine("{0} has been moved to {1}", src, dst);
            return 0;
        }

        internal static int CheckIn(Context c)
        {
            Wk wk = Wk.Open(c.Dir);
            List<string> scope = c.Positionals.Select(p => c.FullPath(p)).ToList();

            List<Change> changes = Changes.GetPending(wk).Where(ch => scope.Count == 0 ||
                scope.Any(s => ch.Path == s || ch.Path.StartsWith(s + "/") ||
                    (ch.SrcPath != null && (ch.SrcPath == s || ch.SrcPath.StartsWith(s + "/"))))).ToList();

            if (changes.Count == 0 && wk.State.PendingMerges.Count == 0)
            {
                c.WriteLine("There are no changes to check in.");
                return 0;
            }

            Branch branch = wk.Rep.GetBranch(wk.State.Branch);
            if (branch.Head != wk.State.Changeset)
                throw new CmException(string.Format(
                    "A merge is needed from changeset {0} to changeset {1} in order to check in.",
                    branch.Head, wk.State.Changeset));

            Changeset cs = new Changeset();
            cs.Id = wk.Rep.Changesets.Count;
            cs.Guid = Guid.NewGuid();
            cs.Branch = branch.Name;
            cs.Parent = wk.State.Changeset;
            cs.Comment = c.Option("-c") ?? string.Empty;
            cs.Owner = ServerCommands.CurrentUser;
            cs.Tree = new Dictionary<int, Revision>(wk.BaseTree);

            foreach (Change change in changes)
            {
                if (change.Item == null)
                {
                    cs.Tree.Remove(change.Base.ItemId);
                    continue;
                }

                Revision rev = change.Item.Clone();
                rev.RevId = wk.Rep.NextRevId++;
                rev.Changeset = cs.Id;
                rev.Content = rev.IsDir ? null : File.ReadAllBytes(change.Path);
                cs.Tree[rev.ItemId] = rev;
                wk.State.Items[rev.ItemId] = rev.Clone();
                wk.State.CheckedOut.Remove(rev.ItemId);
            }

            foreach (long source in wk.State.PendingMerges)
            {
                Merge merge = new Merge();
                merge.Source = source;
                merge.Destination = cs.Id;
                wk.Rep.Merges.Add(merge);
            }

            wk.State.PendingMerges.Clear();
            Updater.DeleteFile(Path.Combine(Path.Combine(wk.Root, ".plastic"), "plastic.merges"));

            wk.Rep.Changesets.Add(cs);
            branch.Head = cs.Id;
            wk.State.Changeset = cs.Id;
            wk.Save();

            c.WriteLine("Created changeset cs:{0}@br:{1}@rep:{2}@repserver:{3}",
                cs.Id, branch.Name, wk.Rep.Name, wk.ServerName);
            return 0;
        }

        static readonly string[][] STATUS_FILTERS = new string[][] {
            new string[] { "--added", "AD" }, new string[] { "--changed", "CH" },
            new string[] { "--checkout", "CO" }, new string[] { "--deleted", "DE" },
            new string[] { "--moved", "MV" }, new string[] { "--private", "PR" },
            new string[] { "--localdeleted", "LD" } };

        internal static int Status(Context c)
        {
            Wk wk = Wk.Open(c.Positionals.Count > 0 ? c.FullPath(c.Positionals[0]) : c.Dir);

            if (!c.Flag("--noheaders"))
                c.WriteLine(wk.Spec(wk.State.Changeset));

            if (c.Flag("--nochanges"))
                return 0;

            List<string> types = STATUS_FILTERS.Where(f => c.Flag(f[0])).Select(f => f[1]).ToList();
            string separator = c.Option("--fieldseparator") ?? " ";

            foreach (Change change in Changes.Get(wk, types.Count == 0 || types.Contains("PR")))
            {
                if (change.Implied || (types.Count > 0 && !change.Type.Split('+').Any(t => types.Contains(t))))
                    continue;

                if (change.SrcPath != null)
                    c.WriteLine("{0}{1}100%{1}{2}{1}{3}", change.Type, separator, change.SrcPath, change.Path);
                else
                    c.WriteLine("{0}{1}{2}", change.Type, separator, change.Path);
            }

            return 0;
        }

        internal static int List(Context c)
        {
            string format = c.Option("--format") ?? "{5}";
            string tree = c.Option("--tree");
            string dir = c.Positionals.Count > 0 ? c.Positionals[0] : ".";

            if (tree != null)
                return ListTree(c, dir, tree, format);

            string path = c.FullPath(dir);
            Wk wk = Wk.Open(path);
            string cmDir = wk.ToCm(path);

            SortedDictionary<string, string> lines = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (Revision item in wk.State.Items.Values.Where(i => Wk.Parent(i.Path) == cmDir && i.Path != "/"))
                lines[item.Name] = Format(format, item, item.Changeset < 0 ? "Added" : "cs:" + item.Changeset,
                    wk.ToDisk(item.Path));

            foreach (string entry in Directory.GetFileSystemEntries(path))
            {
                string name = Path.GetFileName(entry);
                if (name == ".plastic" || lines.ContainsKey(name))
                    continue;

                Revision privateItem = new Revision();
                privateItem.Path = wk.ToCm(entry);
                privateItem.IsDir = Directory.Exists(entry);
                privateItem.RevId = -1;
                lines[name] = Format(format, privateItem, "Private", entry);
            }

            foreach (string line in lines.Values)
                c.WriteLine(line);

            return 0;
        }

        static int ListTree(Context c, string cmDir, string spec, string format)
        {
            Wk wk = Wk.Open(c.Dir);
            long id;
            if (spec.StartsWith("br:"))
                id = wk.Rep.GetBranch(spec).Head;
            else
                id = long.Parse(spec.StartsWith("cs:") ? spec.Substring(3) : spec);

            cmDir = cmDir.Length > 1 ? cmDir.TrimEnd('/') : cmDir;
            bool bRecursive = c.Flag("-R");

            foreach (Revision rev in wk.Rep.GetChangeset(id).Tree.Values.OrderBy(r => r.Path, StringComparer.Ordinal))
            {
                if (!Wk.IsBelow(rev.Path, cmDir) || (!bRecursive && Wk.Parent(rev.Path) != cmDir))
                    continue;

                c.WriteLine(Format(format, rev, "cs:" + rev.Changeset, null));
            }

            return 0;
        }

        static string Format(string format, Revision item, string revision, string diskPath)
        {
            long size = item.IsDir ? 0 : diskPath != null && File.Exists(diskPath) ?
                new System.IO.FileInfo(diskPath).Length : (item.Content == null ? 0 : item.Content.Length);

            // In this stub every file gets the type txt whatever its content, unlike the real
            // client, which also gives binary files the type bin.
            return format.Replace("{3}", revision).Replace("{5}", item.Name)
                .Replace("{name}", item.Name).Replace("{revid}", item.RevId.ToString())
                .Replace("{path}", item.Path).Replace("{type}", item.IsDir ? "dir" : "txt")
                .Replace("{size}", size.ToString());
        }

        internal static int FileInfo(Context c)
        {
            if (c.Positionals.Count == 0)
                throw new CmException("Usage: cm fileinfo <path>");

            Wk wk = Wk.Open(c.Dir);
            Revision item = wk.Controlled(c.FullPath(c.Positionals[0]));

            Revision head;
            long headChangeset = wk.Rep.GetChangeset(wk.Rep.GetBranch(wk.State.Branch).Head)
                .Tree.TryGetValue(item.ItemId, out head) ? head.Changeset : -1;

            c.WriteLine((c.Option("--format") ?? "{RevisionChangeset}")
                .Replace("{RevisionHeadChangeset}", headChangeset.ToString())
                .Replace("{RevisionChangeset}", item.Changeset.ToString()));
            return 0;
        }
    }
}
