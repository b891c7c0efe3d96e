/*
 * Lets a suite reach its workspaces through symbolic links: when the runner's user value
 * "linked_workspaces" is "true", LinkWorkspace makes the link "<workspace path>.link" to the
 * workspace (replacing an older one) and returns the link's path, which the test then works on.
 * Otherwise, and on Windows, the workspace path is returned as it is.
 */
using System.IO;

using Mono.Unix;
using PNUnit.Framework;

namespace Codice.Test
{
    public static class LinkedHelper
    {
        public static string LinkWorkspace(string wkpath)
        {
            if (!IsLinkedSuite() || PlatformIdentifier.IsWindows())
                return wkpath;

            string fullWkPath = Path.GetFullPath(wkpath).TrimEnd(Path.DirectorySeparatorChar);
            string linkPath = fullWkPath + LINK_SUFFIX;

            UnixSymbolicLinkInfo oldLink = new UnixSymbolicLinkInfo(linkPath);
            if (oldLink.Exists)
                oldLink.Delete();

            new UnixFileInfo(fullWkPath).CreateSymbolicLink(linkPath);

            return linkPath;
        }

        static bool IsLinkedSuite()
        {
            return PNUnitServices.Ready() &&
                PNUnitServices.Get().GetUserValue(LINKED_KEY) == "true";
        }

        const string LINKED_KEY = "linked_workspaces";
        const string LINK_SUFFIX = ".link";
    }
}
