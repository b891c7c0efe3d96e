/*
 * File system helpers for the tests: reading and writing whole files, listing entries, and
 * deleting files, directories and workspaces. Deleting the children of a workspace keeps its
 * .plastic metadata folder, so that the workspace can be updated again afterwards. A forced
 * deletion clears read-only attributes first, since the client may load files read-only.
 */
using System.Collections;
using System.IO;
using System.Text;

namespace Codice.Test
{
    public static class FSHelper
    {
        public static void WriteFile(string path, string content)
        {
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        public static string ReadFile(string path)
        {
            return File.ReadAllText(path);
        }

        public static byte[] ReadFileBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static void DeleteFile(string path)
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Gives one form to the paths that the client prints and the paths a test builds, so that
        /// they compare: one separator, no trailing separator, lower case on Windows.
        /// </summary>
        public static string FormatPath(string path)
        {
            string result = path.Trim().Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);

            if (result.Length > 1)
                result = result.TrimEnd(Path.DirectorySeparatorChar);

            return TestHelper.ToLowerIfWindows(result);
        }

        public static IList GetFileSystemEntries(string path, string pattern)
        {
            return new ArrayList(Directory.GetFileSystemEntries(path, pattern));
        }

        public static IList GetDirectories(string path, string pattern)
        {
            return new ArrayList(Directory.GetDirectories(path, pattern));
        }

        public static void DeleteCommonDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            DeleteDirectoryRecurse(path, true);
        }

        public static void DeleteWorkspace(string wkpath)
        {
            DeleteCommonDirectory(wkpath);
        }

        public static void DeleteDirectoryChildren(string path)
        {
            DeleteDirectoryChilds(path, false);
        }

        public static void DeleteDirectoryChilds(string path, bool bForce)
        {
            foreach (string entry in Directory.GetFileSystemEntries(path))
            {
                if (Path.GetFileName(entry) == Config.PLASTIC_WK_DIR)
                    continue;

                if (IsDirectory(entry))
                {
                    DeleteDirectoryRecurse(entry, bForce);
                    continue;
                }

                if (bForce)
                    File.SetAttributes(entry, FileAttributes.Normal);

                File.Delete(entry);
            }
        }

        public static void DeleteDirectoryRecurse(string path, bool bForce)
        {
            if (bForce)
                ClearReadOnly(path);

            Directory.Delete(path, true);
        }

        static bool IsDirectory(string entry)
        {
            // A link to a directory is deleted as a file, without touching what it points to.
            FileAttributes attributes = File.GetAttributes(entry);

            return (attributes & FileAttributes.Directory) == FileAttributes.Directory &&
                (attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint;
        }

        static void ClearReadOnly(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
        }
    }
}
