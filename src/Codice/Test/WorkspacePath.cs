/*
 * Maps `cm` item paths, which are `/`-rooted and `/`-separated, to local paths under a workspace
 * root fixed as a full path at construction.
 */
using System.IO;

using PNUnit.Framework;
using NUnit.Framework;


namespace Codice.Test
{
    public class WorkspacePath
    {
        public string RootPath
        {
            get { return mRootWkPath; }
        }

        /// <summary>
        /// Null or no names gives "/", and ("a","b") gives "/a/b". Names are joined as given,
        /// without checking for slashes inside them.
        /// </summary>
        public static string CombineCmPath ( params string [] names )
        {
            if (names == null || names.Length == 0)
                return "/";

            return "/" + string.Join ("/", names);
        }

        public WorkspacePath ( string wkPath )
        {
            mRootWkPath = Path.GetFullPath (wkPath);
        }

        public string GetWkRelativePath ( string itemCmPath )
        {
            return itemCmPath.Replace ('/', Path.DirectorySeparatorChar);
        }

        public string GetPath ( params string [] names )
        {
            return GetPath (CombineCmPath (names));
        }

        /// <summary>
        /// The leading `/` is stripped because `Path.Combine` returns its second argument unchanged
        /// when that argument is rooted, which would drop the workspace root. Example: root C:\wk
        /// and "/src/a.cs" gives C:\wk\src\a.cs.
        /// </summary>
        public string GetPath ( string itemCmPath )
        {
            if (itemCmPath.Equals ("/"))
                return GetRootPath ();

            if (itemCmPath.StartsWith ("/"))
                itemCmPath = itemCmPath.Substring (1);

            string path = GetWkRelativePath (itemCmPath);
            return Path.Combine (mRootWkPath, path);
        }

        public string GetRootPath ()
        {
            return mRootWkPath;
        }

        string mRootWkPath;
    }
}
