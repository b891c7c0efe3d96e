/*
 * Stand-in for the version-control client (an outside host this machine lacks): `cm shelve` keeps
 * a workspace's pending changes, with their contents, on the server; `cm shelve --apply=sh:<N>`
 * brings them into a workspace, asking which contents to keep for a file that the workspace has
 * changed too.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CmStandIn
{
    static class Shelves
    {
        internal static int Run(Context c)
        {
            string apply = c.Option("--apply");
            return apply == null ? Create(c) : Apply(c, apply);
        }

        static int Create(Context c)
        {
            Wk wk = Wk.Open(c.Dir);
            List<Change> changes = Changes.GetPending(wk);
            if (changes.Count == 0)
                throw new CmException("There are no pending changes to shelve.");

            Shelve shelve = new Shelve();
            shelve.Id = wk.Rep.Shelves.Count + 1;
            shelve.Base = wk.State.Changeset;
            shelve.Tree = new Dictionary<int, Revision>(wk.BaseTree);

            foreach (Change change in changes)
            {
                if (change.Item == null)
                {
                    shelve.Tree.Remove(change.Base.ItemId);
                    continue;
                }

                Revision rev = change.Item.Clone();
                rev.Content = rev.IsDir ? null : File.ReadAllBytes(change.Path);
                shelve.Tree[rev.ItemId] = rev;
            }

            wk.Rep.Shelves.Add(shelve);
            wk.Save();

            c.WriteLine("sh:{0}@rep:{1}@repserver:{2}", shelve.Id, wk.Rep.Name, wk.ServerName);
            return 0;
        }

        static int Apply(Context c, string spec)
        {
            Wk wk = Wk.Open(c.Dir);
            int id = int.Parse(spec.StartsWith("sh:") ? spec.Substring(3) : spec);
            if (id < 1 || id > wk.Rep.Shelves.Count)
                throw new CmException(string.Format("The shelve sh:{0} does not exist.", id));

            Shelve shelve = wk.Rep.Shelves[id - 1];
            Dictionary<int, Revision> shelveBase = wk.Rep.GetChangeset(shelve.Base).Tree;

            foreach (Revision baseRev in shelveBase.Values.Where(r => !shelve.Tree.ContainsKey(r.ItemId)))
            {
                Revision item;
                if (!wk.State.Items.TryGetValue(baseRev.ItemId, out item))
                    continue;

                wk.State.Items.Remove(item.ItemId);
                Updater.DeleteFile(wk.ToDisk(item.Path));
                c.WriteLine("Removed {0}", wk.ToDisk(item.Path));
            }

            foreach (Revision rev in shelve.Tree.Values.OrderBy(r => r.Path, System.StringComparer.Ordinal))
            {
                Revision shelveBaseRev;
                shelveBase.TryGetValue(rev.ItemId, out shelveBaseRev);
                if (shelveBaseRev != null && shelveBaseRev.Path == rev.Path &&
                    (rev.IsDir || rev.Content.SequenceEqual(shelveBaseRev.Content)))
                    continue;

                ApplyItem(c, wk, rev, id);
            }

            wk.Save();
            c.WriteLine("The shelve sh:{0} has been applied.", id);
            return 0;
        }

        static void ApplyItem(Context c, Wk wk, Revision rev, int id)
        {
            Revision item;
            if (!wk.State.Items.TryGetValue(rev.ItemId, out item))
            {
                item = rev.Clone();
                item.RevId = -1;
                item.Changeset = -1;
                item.Content = null;
                wk.State.Items[item.ItemId] = item;
            }

            string oldPath = wk.ToDisk(item.Path);
            string path = wk.ToDisk(rev.Path);
            item.Path = rev.Path;

            if (rev.IsDir)
            {
                Directory.CreateDirectory(path);
                return;
            }

            if (oldPath != path && File.Exists(oldPath))
                File.Move(oldPath, path);

            Revision baseRev;
            if (File.Exists(path) && wk.BaseTree.TryGetValue(item.ItemId, out baseRev) &&
                !File.ReadAllBytes(path).SequenceEqual(baseRev.Content) &&
                !File.ReadAllBytes(path).SequenceEqual(rev.Content))
            {
                string answer = c.Ask(string.Format(
                    "The file {0} has been changed in the workspace and in the shelve sh:{1}.", path, id),
                    "Keep the workspace's contents", "Take the contents of the shelve");

                if (answer == "1")
                    return;

                if (answer != "2")
                    throw new CmException(string.Format("The answer '{0}' is not a valid option.", answer));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, rev.Content);
            c.WriteLine("Applied {0}", path);
        }
    }
}
