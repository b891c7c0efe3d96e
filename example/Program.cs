/*
 * Does the test runner's part for one test: starts it in the runner's services (a work folder it
 * makes and the server name as params, and the client folder as a user value), then runs it
 * through TestHelper.RunTest. The test creates a repository and a workspace with a selector,
 * checks in two files, prints the working changeset and checks that the workspace is clean.
 */
using System;
using System.Collections;
using System.IO;

using Codice.Test;
using PNUnit.Framework;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            string workDir = Path.Combine(Path.GetTempPath(), "example-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(workDir);

            Hashtable userValues = new Hashtable();
            userValues["client_path"] = FindClientPath();

            PNUnitServices.Start("example", new string[] { workDir, "localhost:8084" }, userValues);

            try
            {
                TestHelper.RunTest("Example", CheckInTwoFiles);
                Console.WriteLine("Example passed");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Example failed: " + e.Message);
                return 1;
            }
            finally
            {
                PNUnitServices.Finish();
            }
        }

        static void CheckInTwoFiles(string testName, string repservername,
            string wkservername, string wkbasepath)
        {
            string repName = "examplerep" + DateTime.Now.Ticks;

            string wkPath = Workspace.CreateRepAndWorkspaceWithSelector(testName, repservername,
                wkservername, wkbasepath, repName,
                new SelectorGenerator(SelectorTypes.SELECTOR, repName));

            FSHelper.WriteFile(Path.Combine(wkPath, "readme.txt"), "read me\n");
            FSHelper.WriteFile(Path.Combine(wkPath, "main.c"), "int main() { return 0; }\n");

            CmdRunner.ExecuteCommand(string.Format(
                "cm add readme.txt main.c -wks={0}", wkservername), wkPath);
            CmdRunner.ExecuteCommand(string.Format(
                "cm ci -c=\"two files\" -wks={0}", wkservername), wkPath);

            Console.WriteLine("Working changeset: {0}", Changeset.GetWorkingChangeset(wkPath));

            StatusParser.CheckWorkspaceStatus(wkservername, wkPath, string.Empty, new string[0]);
        }

        // The stand-in client's folder, stubs/client, found above this program's folder.
        static string FindClientPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, Path.Combine("stubs", Path.Combine("client", "cm")))))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));

            return Path.Combine(dir, Path.Combine("stubs", "client"));
        }
    }
}
