/*
 * Checks a workspace's items against a tree stored on the server. Load lists, through `cm ls
 * --tree`, every item below a cm path in the tree of a spec (a changeset number, or any spec cm
 * takes); CheckContent then asserts that the workspace holds under that path exactly those items:
 * the same paths, directories where the tree has directories, and files of the same size where it
 * has files. The workspace metadata folder is not an item.
 */
using System.Collections.Generic;
using System.IO;

using NUnit.Framework;

namespace Codice.Test
{
    public class LsTreeChecker
    {
        public LsTreeChecker(string repservername, string wkpath, string cmPathToCheck)
        {
            mRepServerName = repservername;
            mWkPath = wkpath;
            mCmPathToCheck = cmPathToCheck;
        }

        public void Load(string spec)
        {
            string result = CmdRunner.ExecuteCommandWithStringResult(string.Format(
                "cm ls \"{0}\" --tree={1} -R --format={{path}}#{{type}}#{{size}} -wks={2}",
                mCmPathToCheck, spec, mRepServerName), mWkPath);

            mTreeItems = new Dictionary<string, TreeItem>();

            foreach (string line in ResultParser.GetListResults(result))
            {
                if (line.Trim() == string.Empty)
                    continue;

                string[] fields = line.Split('#');
                Assert.AreEqual(3, fields.Length, "Unexpected ls line [{0}]", line);

                string cmPath = fields[0].TrimEnd('/');
                if (cmPath == mCmPathToCheck.TrimEnd('/'))
                    continue;

                TreeItem item = new TreeItem();
                item.IsDirectory = fields[1] == DIRECTORY_TYPE;
                item.Size = item.IsDirectory ? 0 : long.Parse(fields[2]);

                mTreeItems[cmPath] = item;
            }
        }

        public void CheckContent()
        {
            Assert.IsNotNull(mTreeItems, "Load the tree before checking it");

            WorkspacePath wkPath = new WorkspacePath(mWkPath);
            string rootPath = wkPath.GetPath(mCmPathToCheck);

            List<string> wkItems = new List<string>();
            CollectWorkspaceItems(rootPath, mCmPathToCheck.TrimEnd('/'), wkItems);

            foreach (string cmPath in wkItems)
                Assert.IsTrue(mTreeItems.ContainsKey(cmPath),
                    "The item {0} is in the workspace but not in the tree", cmPath);

            foreach (KeyValuePair<string, TreeItem> treeItem in mTreeItems)
            {
                string path = wkPath.GetPath(treeItem.Key);

                if (treeItem.Value.IsDirectory)
                {
                    Assert.IsTrue(Directory.Exists(path),
                        "The directory {0} of the tree is not in the workspace", treeItem.Key);
                    continue;
                }

                Assert.IsTrue(File.Exists(path),
                    "The file {0} of the tree is not in the workspace", treeItem.Key);
                Assert.AreEqual(treeItem.Value.Size, new FileInfo(path).Length,
                    "The file {0} has another size in the workspace", treeItem.Key);
            }
        }

        static void CollectWorkspaceItems(string path, string cmPath, List<string> items)
        {
            foreach (string entry in Directory.GetFileSystemEntries(path))
            {
                string name = Path.GetFileName(entry);

                if (name == Config.PLASTIC_WK_DIR)
                    continue;

                string childCmPath = cmPath + "/" + name;
                items.Add(childCmPath);

                if (Directory.Exists(entry))
                    CollectWorkspaceItems(entry, childCmPath, items);
            }
        }

        class TreeItem
        {
            internal bool IsDirectory;
            internal long Size;
        }

        Dictionary<string, TreeItem> mTreeItems;

        string mRepServerName;
        string mWkPath;
        string mCmPathToCheck;

        const string DIRECTORY_TYPE = "dir";
    }
}
