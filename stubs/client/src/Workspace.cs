/*
 * Stand-in for the version-control client (an outside host this machine lacks): an open
 * workspace, its pending changes, and the update that brings its files to a changeset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CmStandIn
{
    class Wk
    {
        internal string Root;
        internal WorkspaceState State;
        internal ServerState Server;
        internal Repository Rep;

        internal static Wk Open(string path)
        {
            Wk wk = OpenAny(path);
            if (wk.Rep == null)
                throw new CmException(string.Format(
                    "The workspace {0} has no repository: set a selector first.", wk.Root));

            return wk;
        }

        internal static Wk OpenAny(string path)
        {
            Wk wk = new Wk();
            wk.Root = Store.FindWorkspaceRoot(path);
            wk.State = Store.LoadWorkspace(wk.Root);
            wk.Server = Store.OpenServer();
            if (wk.State.Repository != null)
                wk.Rep = wk.Server.GetRepository(wk.State.Repository);
            return wk;
        }

        internal void Save()
        {
            Store.SaveWorkspace(Root, State);
            Store.SaveServer(Server);
        }

        internal string ServerName
        {
            get { return Rep.Server; }
        }

        internal string ToCm(string fullPath)
        {
            if (fullPath == Root)
                return "/";

            if (!fullPath.StartsWith(Root + "/"))
                throw new CmException(string.Format(
                    "The path {0} is not in the workspace {1}.", fullPath, Root));

            return fullPath.Substring(Root.Length);
        }

        internal string ToDisk(string cmPath)
        {
            return cmPath == "/" ? Root : Root + cmPath;
        }

        internal Dictionary<int, Revision> BaseTree
        {
            get
            {
                if (State.Changeset < 0)
                    return new Dictionary<int, Revision>();
                return Rep.GetChangeset(State.Changeset).Tree;
            }
        }

        internal Revision ItemAt(string cmPath)
        {
            foreach (Revision item in State.Items.Values)
                if (item.Path == cmPath)
                    return item;

            return null;
        }

        internal Revision Controlled(string fullPath)
        {
            Revision item = ItemAt(ToCm(fullPath));
            if (item == null)
                throw new CmException(string.Format("The item {0} is not controlled.", fullPath));

            return item;
        }

        // The item and every item below it.
        internal List<Revision> Subtree(Revision item)
        {
            return State.Items.Values.Where(i => i == item || IsBelow(i.Path, item.Path)).ToList();
        }

        internal static bool IsBelow(string path, string dirPath)
        {
            return dirPath == "/" ? path != "/" : path.StartsWith(dirPath + "/");
        }

        internal static string Parent(string cmPath)
        {
            int slash = cmPath.LastIndexOf('/');
            return slash <= 0 ? "/" : cmPath.Substring(0, slash);
        }

        internal string Spec(long changeset)
        {
            return string.Format("cs:{0}@rep:{1}@repserver:{2}", changeset, Rep.Name, ServerName);
        }
    }

    class Change
    {
        internal string Type;
        internal Revision Item;
        internal Revision Base;
        internal string Path;
        internal string SrcPath;
        // A move that only follows the move of a directory above it: not shown, but checked in.
        internal bool Implied;
    }

    static class Changes
    {
        /// <summary>
        /// The workspace's changes against the changeset it loaded: AD added, CH changed, CO
        /// checked out, DE deleted, MV moved, LD deleted from disk only, and, when asked, PR
        /// private (on disk, not controlled).
        /// </summary>
        internal static List<Change> Get(Wk wk, bool bPrivate)
        {
            List<Change> result = new List<Change>();
            Dictionary<int, Revision> baseTree = wk.BaseTree;
            Dictionary<string, int> itemIds = GetIds(wk.State.Items.Values);
            Dictionary<string, int> baseIds = GetIds(baseTree.Values);

            foreach (Revision item in wk.State.Items.Values)
            {
                Revision baseRev;
                baseTree.TryGetValue(item.ItemId, out baseRev);
                string path = wk.ToDisk(item.Path);

                if (!(item.IsDir ? Directory.Exists(path) : File.Exists(path)))
                {
                    result.Add(NewChange("LD", item, baseRev, path));
                    continue;
                }

                List<string> types = new List<string>();
                if (baseRev == null)
                    types.Add("AD");
                else if (baseRev.Path != item.Path)
                    types.Add("MV");

                if (wk.State.CheckedOut.Contains(item.ItemId))
                    types.Add("CO");

                if (baseRev != null && !item.IsDir && !File.ReadAllBytes(path).SequenceEqual(baseRev.Content))
                    types.Add("CH");

                if (types.Count == 0)
                    continue;

                Change change = NewChange(string.Join("+", types), item, baseRev, path);
                if (baseRev != null && baseRev.Path != item.Path)
                {
                    change.SrcPath = wk.ToDisk(baseRev.Path);
                    change.Implied = types.Count == 1 && baseRev.Name == item.Name &&
                        GetParentId(itemIds, item.Path) == GetParentId(baseIds, baseRev.Path);
                }
                result.Add(change);
            }

            foreach (Revision baseRev in baseTree.Values)
                if (!wk.State.Items.ContainsKey(baseRev.ItemId))
                    result.Add(NewChange("DE", null, baseRev, wk.ToDisk(baseRev.Path)));

            if (bPrivate)
                AddPrivates(wk, wk.Root, result);

            return result.OrderBy(ch => ch.Path, StringComparer.Ordinal).ToList();
        }

        // The changes that a check-in, a switch or an update has to deal with.
        internal static List<Change> GetPending(Wk wk)
        {
            return Get(wk, false).Where(ch => ch.Type != "LD").ToList();
        }

        static Dictionary<string, int> GetIds(IEnumerable<Revision> items)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (Revision item in items)
                result[item.Path] = item.ItemId;
            return result;
        }

        static int GetParentId(Dictionary<string, int> ids, string path)
        {
            int id;
            return ids.TryGetValue(Wk.Parent(path), out id) ? id : 0;
        }

        static Change NewChange(string type, Revision item, Revision baseRev, string path)
        {
            Change change = new Change();
            change.Type = type;
            change.Item = item;
            change.Base = baseRev;
            change.Path = path;
            return change;
        }

        static void AddPrivates(Wk wk, string dir, List<Change> result)
        {
            foreach (string entry in Directory.GetFileSystemEntries(dir))
            {
                if (System.IO.Path.GetFileName(entry) == ".plastic")
                    continue;

                if (wk.ItemAt(wk.ToCm(entry)) == null)
                {
                    result.Add(NewChange("PR", null, null, entry));
                    continue;
                }

                if (Directory.Exists(entry))
                    AddPrivates(wk, entry, result);
            }
        }
    }

    static class Updater
    {
        internal const string CANNOT_UPDATE_WITH_CHANGES = "There aren't new changesets on your current configuration you can switch to. You've pending changes on your workspace. If you are trying to get the latest changes, try to undo those changes instead of running the update.";

        /// <summary>
        /// Brings the workspace to a changeset. Going to another changeset keeps files changed in
        /// the workspace when the changeset leaves them as they were, and asks which contents to
        /// keep when it changes them too; other pending changes stop it. Staying on the same
        /// changeset only puts back the items missing on disk.
        /// </summary>
        internal static int UpdateTo(Context c, Wk wk, long target)
        {
            Dictionary<int, Revision> newTree = wk.Rep.GetChangeset(target).Tree;
            List<Change> pending = Changes.GetPending(wk);

            if (target == wk.State.Changeset)
            {
                if (pending.Count > 0)
                {
                    c.WriteLine(CANNOT_UPDATE_WITH_CHANGES);
                    return 1;
                }

                if (Restore(c, wk, wk.State.Items.Values) == 0)
                    c.WriteLine("The workspace {0} is up-to-date (cs:{1})", wk.Root, target);

                wk.Save();
                return 0;
            }

            List<int> keep = new List<int>();
            foreach (Change change in pending)
            {
                if (change.Type != "CH")
                    throw new CmException(string.Format(
                        "The workspace has pending changes ({0} {1}): check them in or undo them first.",
                        change.Type, change.Path));

                Revision newRev;
                if (newTree.TryGetValue(change.Item.ItemId, out newRev) &&
                    newRev.RevId != change.Base.RevId)
                {
                    string answer = c.Ask(string.Format(
                        "The file {0} has been changed in the workspace and in cs:{1}.", change.Path, target),
                        "Keep the workspace's contents", string.Format("Take the contents of cs:{0}", target));

                    if (answer == "2")
                        continue;

                    if (answer != "1")
                        throw new CmException(string.Format("The answer '{0}' is not a valid option.", answer));
                }

                keep.Add(change.Item.ItemId);
            }

            Materialize(c, wk, newTree, keep);
            wk.State.Changeset = target;
            wk.State.CheckedOut.Clear();
            wk.Save();
            return 0;
        }

        /// <summary>
        /// Makes the workspace's files those of a tree: removes what the tree no longer has where
        /// it was, writes the files it changes (but those in `keep`), and gives the workspace the
        /// tree's items.
        /// </summary>
        internal static void Materialize(Context c, Wk wk, Dictionary<int, Revision> newTree, List<int> keep)
        {
            HashSet<string> newDirs = new HashSet<string>(newTree.Values.Where(r => r.IsDir).Select(r => r.Path));
            List<Revision> oldItems = wk.State.Items.Values.OrderByDescending(r => r.Path, StringComparer.Ordinal).ToList();

            foreach (Revision old in oldItems)
            {
                string path = wk.ToDisk(old.Path);
                Revision newRev;
                newTree.TryGetValue(old.ItemId, out newRev);

                if (old.IsDir)
                {
                    if (!newDirs.Contains(old.Path) && Directory.Exists(path) &&
                        Directory.GetFileSystemEntries(path).Length == 0)
                        Directory.Delete(path);
                    continue;
                }

                if (keep.Contains(old.ItemId) && newRev != null && newRev.Path == old.Path)
                    continue;

                if (newRev == null || newRev.Path != old.Path || newRev.RevId != old.RevId)
                    DeleteFile(path);
            }

            Dictionary<int, Revision> items = new Dictionary<int, Revision>();
            foreach (Revision rev in newTree.Values.OrderBy(r => r.Path, StringComparer.Ordinal))
            {
                string path = wk.ToDisk(rev.Path);
                if (rev.IsDir)
                    CreateDirectory(c, path);
                else if (!File.Exists(path))
                    Download(c, wk, path, rev);

                items[rev.ItemId] = rev.Clone();
            }

            wk.State.Items = items;
        }

        internal static int Restore(Context c, Wk wk, IEnumerable<Revision> items)
        {
            int count = 0;
            foreach (Revision rev in items.OrderBy(r => r.Path, StringComparer.Ordinal).ToList())
            {
                string path = wk.ToDisk(rev.Path);
                if (rev.IsDir && !Directory.Exists(path))
                {
                    CreateDirectory(c, path);
                    count++;
                }
                else if (!rev.IsDir && !File.Exists(path) && rev.Content != null)
                {
                    Download(c, wk, path, rev);
                    count++;
                }
            }

            return count;
        }

        static void CreateDirectory(Context c, string path)
        {
            if (Directory.Exists(path))
                return;

            Directory.CreateDirectory(path);
            c.WriteLine("Created directory {0}", path);
        }

        static void Download(Context c, Wk wk, string path, Revision rev)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllBytes(path, rev.Content);
            c.WriteLine("Downloaded {0} from {1}", path, wk.Spec(rev.Changeset));
        }

        internal static void DeleteFile(string path)
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }
}
