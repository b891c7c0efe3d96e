/*
 * Creates workspaces for tests through `cm mkworkspace`. The variants cover a fresh repository
 * plus workspace, a selector applied after creation or at creation, a workspace bound to a named
 * repository, and a plain workspace with control over what happens if it already exists. The
 * workspace name doubles as its directory name under the base path. Most variants return the path
 * produced by `LinkedHelper.LinkWorkspace`, so callers should keep using the returned path rather
 * than rebuilding it. Revision histories are built either by repeated checkout, edit and checkin
 * of one file, or by adding a new file to a directory on each round.
 */
using System;
using System.IO;

using PNUnit.Framework;
using NUnit.Framework;


namespace Codice.Test
{
    public class Workspace
    {

        /// <summary>
        /// In submodule suites the `/` is removed from the test name, so "sub/test1" becomes
        /// "subtest1", before it is used as workspace and directory name. The repository is created
        /// first, and any leftover directory is deleted so creation starts empty.
        /// </summary>
        public static string CreateRepAndWorkspaceWithSelector ( String testName, String repservername,
                                                String wkservername, String wkbasepath, String repname,
                                                SelectorGenerator selector )
        {
            if (SubModules.IsSubmoduleSuite ())
                testName = GetTestNameWithoutSubmoduleSeparator (testName);

            Repository.CreateRepository (repservername, wkservername, wkbasepath, repname);

            String pathToWkToCreateWithRep = Path.GetFullPath (Path.Combine (wkbasepath, testName));

            if (Directory.Exists (pathToWkToCreateWithRep))
                FSHelper.DeleteWorkspace (pathToWkToCreateWithRep);

            string cmd = string.Format ("cm mkworkspace {0} {0} -wks={1}", testName, wkservername);
            CmdRunner.ExecuteCommand (cmd, wkbasepath);

            // Linking happens before the selector is set, so the update runs on the linked path
            // that is also returned.
            pathToWkToCreateWithRep = LinkedHelper.LinkWorkspace (pathToWkToCreateWithRep);

            Selector.SetSelectorAndUpdate (selector, pathToWkToCreateWithRep, wkservername);

            return pathToWkToCreateWithRep;
        }

        /// <summary>
        /// Unlike the other variants, this one clears the directory with `DeleteCommonDirectory`,
        /// never links it, and returns the plain full path.
        /// </summary>
        public static string CreateCommonWorkspaceWithSelector ( string wkname, string repservername,
                                                          string wkservername, String wkbasepath, String repname,
                                                          SelectorGenerator selector )
        {
            FSHelper.DeleteCommonDirectory (Path.Combine (wkbasepath, wkname));

            CmdRunner.ExecuteCommand (String.Format ("cm mkworkspace {0} {0} -wks={1}",
                                                     wkname, wkservername), wkbasepath);

            Selector.SetSelectorAndUpdate (selector,
                            Path.GetFullPath (Path.Combine (wkbasepath, wkname)), wkservername);

            return Path.GetFullPath (Path.Combine (wkbasepath, wkname));
        }

        /// <summary>
        /// Fails on an existing workspace, and the delete flag matters only when failing is turned
        /// off.
        /// </summary>
        public static string CreateWorkspace (string wkname, string wkservername, string wkbasepath)
        {
            return CreateWorkspace (wkname, wkservername, wkbasepath, true, true);
        }

        public static string CreateWorkspace (string wkname, string wkservername, string wkbasepath,
                                              bool bFailIfExists, bool bDeleteIfExists)
        {
            return CreateWorkspace (wkname, wkservername, wkbasepath, null, bFailIfExists, bDeleteIfExists);
        }

        /// <summary>
        /// Every `/` is removed from `wkname`, so "a/b" becomes workspace "ab" at wkbasepath/ab. A
        /// null or empty `repName` leaves out the `--repository` option.
        /// </summary>
        public static string CreateWorkspace ( string wkname, string wkservername, string wkbasepath,
                                               string repName, bool bFailIfExists, bool bDeleteIfExists )
        {
            const string SUBMODULE_SEPARATOR = "/";

            if (wkname.Contains (SUBMODULE_SEPARATOR))
                wkname = wkname.Replace (SUBMODULE_SEPARATOR, "");

            String repNameFragment = string.IsNullOrEmpty (repName) ? string.Empty : "--repository=" + repName;
            string cmd = String.Format ("cm mkworkspace {0} {0} {1} -wks={2}", wkname, repNameFragment, wkservername);

            string pathToWkToCreate = Path.GetFullPath (Path.Combine (wkbasepath, wkname));

            if (bFailIfExists)
                CmdRunner.ExecuteCommand (cmd, wkbasepath);
            else
            {
                // The result is discarded, so the outcome of `mkworkspace` is not checked on this
                // branch. With `bDeleteIfExists` set, only the children of a non-empty directory
                // are removed and the directory itself stays.
                CmdRunner.ExecuteCommandWithResult (cmd, wkbasepath);

                if (bDeleteIfExists)
                {
                    if (FSHelper.GetFileSystemEntries (pathToWkToCreate, "*").Count != 0)
                        FSHelper.DeleteDirectoryChildren (pathToWkToCreate);
                }
            }

            pathToWkToCreate = LinkedHelper.LinkWorkspace (pathToWkToCreate);

            return pathToWkToCreate;
        }

        /// <summary>
        /// The selector is written to `selector.txt` in the base path, replacing any file of that
        /// name there. The `finally` deletes it even if `mkworkspace` throws. After linking, an
        /// update is run from the linked path.
        /// </summary>
        public static String CreateWorkspaceWithSelector ( string wkname, string wkservername, string wkbasepath, SelectorGenerator selector)
        {
            string tmpSelectorName = Path.Combine (Path.GetFullPath (wkbasepath), "selector.txt");
            FSHelper.WriteFile (tmpSelectorName, selector.SelectorString);

            try
            {                
                CmdRunner.ExecuteCommand (
                    string.Format ("cm mkworkspace {0} {0} --selector={1} -wks={2}",
                    wkname, tmpSelectorName, wkservername),
                    wkbasepath);
            }
            finally
            {
                FSHelper.DeleteFile (tmpSelectorName);
            }

            string pathToWk = Path.GetFullPath (Path.Combine (wkbasepath, wkname));

            pathToWk = LinkedHelper.LinkWorkspace (pathToWk);

            CmdRunner.ExecuteCommandWithStringResult (String.Format ("cm update . -wks={0}", wkservername), pathToWk);

            return pathToWk;
        }

        /// <summary>
        /// `wkPath` goes to `mkworkspace` and to linking unchanged, without being made full, and
        /// the repository name is quoted.
        /// </summary>
        public static string CreateWorkspacePointigToRepository ( String wkName, string wkPath,
                                                           string repository, string servername,
                                                           string executionPath )
        {
            CmdRunner.ExecuteCommand (string.Format ("cm mkworkspace {0} {1} --repository=\"{2}\" -wks={3}",
                                          wkName, wkPath, repository, servername), executionPath);

            return LinkedHelper.LinkWorkspace (wkPath);
        }

        /// <summary>
        /// Makes `numRevisions` checkins of `file`, each adding the line "&lt;pattern&gt; Num:
        /// &lt;i&gt;". Example: pattern "rev" with 2 revisions and prepending leaves the file
        /// starting with "rev Num: 1" then "rev Num: 0". An empty pattern or file name, or a count
        /// of zero or less, does nothing.
        /// </summary>
        public static void CreateRevisions ( string file, int numRevisions, string pattern, 
                                              string wkservername, string wkpath, bool bAppendBefore )
        {
            if (numRevisions <= 0 || pattern == string.Empty || file == String.Empty)
                return;

            String content = string.Empty;
            String remplaceTxt = string.Empty;

            for (int i = 0; i < numRevisions; i++)
            {
                CmdRunner.ExecuteCommand (string.Format ("cm co {0} -wks={1}", file, wkservername), wkpath);

                content = FSHelper.ReadFile (file);

                remplaceTxt = pattern + " Num: " + i + Environment.NewLine;

                if (bAppendBefore)
                {
                    content = remplaceTxt + content;
                }
                else
                {
                    content = content + remplaceTxt;
                }

                FSHelper.WriteFile (file, content);
                CmdRunner.ExecuteCommand (string.Format ("cm ci {0} -wks={1}", file, wkservername), wkpath);
            }
        }

        /// <summary>
        /// Returns silently if `dir` is missing. Each round writes a new file named
        /// `patternName+i+.txt`, checks out `dir`, adds the file and checks both in. For example,
        /// "f" with 3 rounds gives f0.txt, f1.txt and f2.txt in three checkins.
        /// </summary>
        public static void CreateRevisions ( string dir, int numRevisions, string patternName,
                                              string wkservername, string wkpath )
        {
            if (!Directory.Exists (dir) || numRevisions <= 0)
                return;

            string fileToCman;

            //Add and check in a new file in each iteration.
            for (int i = 0; i < numRevisions; i++)
            {
                fileToCman = Path.Combine (dir, patternName + i + ".txt");

                FSHelper.WriteFile (fileToCman, "I am " + fileToCman + Environment.NewLine);

                CmdRunner.ExecuteCommand (string.Format ("cm co {0} -wks={1}", dir, wkservername), wkpath);
                CmdRunner.ExecuteCommand (string.Format ("cm add {0} -wks={1}", fileToCman, wkservername), wkpath);
                CmdRunner.ExecuteCommand (string.Format ("cm ci {0} {1} -wks={2}", dir, fileToCman, wkservername), wkpath);
            }
        }

        /// <summary>
        /// Applies the same `/` removal used in `CreateWorkspace`, so that a test name maps to the
        /// same workspace directory name.
        /// </summary>
        private static String GetTestNameWithoutSubmoduleSeparator ( String testName )
        {
            const string SUBMODULE_SEPARATOR = "/";

            if (!testName.Contains (SUBMODULE_SEPARATOR))
                return testName;

            return testName.Replace (SUBMODULE_SEPARATOR, string.Empty);
        }
    }
}
