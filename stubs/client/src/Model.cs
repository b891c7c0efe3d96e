/*
 * Stand-in for the version-control client and server (outside hosts this machine lacks): the
 * state they keep. The server's state (repositories with their changesets, branches, merges and
 * shelves, owners, deactivated users) lives in one file in the server's data folder; a
 * workspace's state (its repository, branch, loaded changeset and the items it controls) lives in
 * its .plastic folder. Every changeset keeps its whole tree: item id to revision, where a revision
 * holds the item's path, kind and contents. An item keeps its id through moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace CmStandIn
{
    [Serializable]
    class Revision
    {
        internal int ItemId;
        internal string Path;
        internal bool IsDir;
        internal long RevId;
        internal long Changeset;
        internal byte[] Content;

        internal Revision Clone()
        {
            return (Revision)MemberwiseClone();
        }

        internal string Name
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }
    }

    [Serializable]
    class Changeset
    {
        internal long Id;
        internal Guid Guid;
        internal string Branch;
        internal long Parent;
        internal string Comment;
        internal string Owner;
        internal Dictionary<int, Revision> Tree = new Dictionary<int, Revision>();
    }

    [Serializable]
    class Branch
    {
        internal string Name;
        internal long Base;
        internal long Head;
    }

    [Serializable]
    class Merge
    {
        internal long Source;
        internal long Destination;
    }

    [Serializable]
    class Shelve
    {
        internal long Id;
        internal long Base;
        internal Dictionary<int, Revision> Tree = new Dictionary<int, Revision>();
    }

    [Serializable]
    class Repository
    {
        internal string Name;
        internal string Server;
        internal List<Changeset> Changesets = new List<Changeset>();
        internal Dictionary<string, Branch> Branches = new Dictionary<string, Branch>();
        internal List<Merge> Merges = new List<Merge>();
        internal List<Shelve> Shelves = new List<Shelve>();
        internal int NextItemId = 1;
        internal long NextRevId = 1;

        internal Changeset GetChangeset(long id)
        {
            if (id < 0 || id >= Changesets.Count)
                throw new CmException(string.Format("The changeset cs:{0} does not exist.", id));

            return Changesets[(int)id];
        }

        internal Branch GetBranch(string name)
        {
            Branch branch;
            if (!Branches.TryGetValue(Names.Branch(name), out branch))
                throw new CmException(string.Format("The branch {0} does not exist.", name));

            return branch;
        }

        // Parents of a changeset: the one it was made from and the sources merged into it.
        internal List<long> GetParents(long id)
        {
            List<long> result = new List<long>();
            long parent = GetChangeset(id).Parent;
            if (parent >= 0)
                result.Add(parent);

            foreach (Merge merge in Merges)
                if (merge.Destination == id)
                    result.Add(merge.Source);

            return result;
        }
    }

    [Serializable]
    class ServerState
    {
        internal Dictionary<string, Repository> Repositories = new Dictionary<string, Repository>();
        internal Dictionary<string, string> Owners = new Dictionary<string, string>();
        internal List<string> DeactivatedUsers = new List<string>();
        internal List<string> Acls = new List<string>();
        internal string DefaultOwner;

        internal Repository GetRepository(string name)
        {
            Repository repository;
            if (name == null || !Repositories.TryGetValue(Names.Repository(name), out repository))
                throw new CmException(string.Format("The repository '{0}' does not exist.", name));

            return repository;
        }
    }

    [Serializable]
    class WorkspaceState
    {
        internal string Name;
        internal string Repository;
        internal string Branch;
        internal long Changeset = -1;
        // The changeset a selector names, which keeps the workspace on it; -1 follows the branch.
        internal long PinnedChangeset = -1;
        internal Dictionary<int, Revision> Items = new Dictionary<int, Revision>();
        internal List<int> CheckedOut = new List<int>();
        internal List<long> PendingMerges = new List<long>();
    }

    static class Names
    {
        internal static string Branch(string name)
        {
            name = name.Trim();
            if (name.StartsWith("br:"))
                name = name.Substring(3);
            return name.StartsWith("/") ? name : "/" + name;
        }

        internal static string Repository(string name)
        {
            name = name.Trim();
            if (name.StartsWith("rep:"))
                name = name.Substring(4);
            int at = name.IndexOf('@');
            return at < 0 ? name : name.Substring(0, at);
        }
    }

    class CmException : Exception
    {
        internal CmException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Loads and saves the states. The server's file is held locked from Open to Close, so that
    /// two cm processes never change it at once.
    /// </summary>
    static class Store
    {
        internal static string ClientDir
        {
            get { return System.IO.Path.GetDirectoryName(typeof(Store).Assembly.Location); }
        }

        internal static string ServerDataDir
        {
            get
            {
                return System.IO.Path.Combine(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(ClientDir), "server"), "data");
            }
        }

        internal static ServerState OpenServer()
        {
            Directory.CreateDirectory(ServerDataDir);
            string lockPath = System.IO.Path.Combine(ServerDataDir, "server.lock");

            // The share mode only keeps threads of one process apart; the record lock taken by
            // FileStream.Lock holds between cm processes and goes when the process ends.
            for (int i = 0; mLock == null; i++)
            {
                FileStream stream = null;
                try
                {
                    stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    stream.Lock(0, 1);
                    mLock = stream;
                }
                catch (IOException)
                {
                    if (stream != null)
                        stream.Close();
                    if (i > 600)
                        throw;
                    Thread.Sleep(50);
                }
            }

            string dataPath = System.IO.Path.Combine(ServerDataDir, "server.dat");
            if (!File.Exists(dataPath))
                return new ServerState();

            return (ServerState)Read(dataPath);
        }

        internal static void SaveServer(ServerState state)
        {
            Write(System.IO.Path.Combine(ServerDataDir, "server.dat"), state);
        }

        internal static void CloseServer()
        {
            if (mLock == null)
                return;

            mLock.Close();
            mLock = null;
        }

        // The workspace holding a path: the nearest folder above it with a .plastic folder.
        internal static string FindWorkspaceRoot(string path)
        {
            string dir = System.IO.Path.GetFullPath(path);

            while (!string.IsNullOrEmpty(dir))
            {
                if (File.Exists(GetWorkspaceFile(dir)))
                    return dir.TrimEnd('/').Length == 0 ? "/" : dir.TrimEnd('/');

                dir = System.IO.Path.GetDirectoryName(dir);
            }

            throw new CmException(string.Format("{0} is not in a workspace.", path));
        }

        internal static WorkspaceState LoadWorkspace(string root)
        {
            return (WorkspaceState)Read(GetWorkspaceFile(root));
        }

        internal static void SaveWorkspace(string root, WorkspaceState state)
        {
            Directory.CreateDirectory(System.IO.Path.Combine(root, ".plastic"));
            Write(GetWorkspaceFile(root), state);
        }

        static string GetWorkspaceFile(string root)
        {
            return System.IO.Path.Combine(System.IO.Path.Combine(root, ".plastic"), "plastic.workspace");
        }

        static object Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return new BinaryFormatter().Deserialize(stream);
        }

        static void Write(string path, object state)
        {
            string tmpPath = path + ".tmp";
            using (FileStream stream = File.Create(tmpPath))
                new BinaryFormatter().Serialize(stream, state);

            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmpPath, path);
        }

        static FileStream mLock;
    }
}
