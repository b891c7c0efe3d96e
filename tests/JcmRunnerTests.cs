/*
 * Runs cm commands through the Java command-line shell against a new workspace and checks a
 * failing command, string results, a check-in, and shutdown.
 */
using System.IO;

using NUnit.Framework;

using Codice.Test.CommandRunner;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class JcmRunnerTests : CmFixture
    {
        const string JAR = "com.codicesoftware.plastic.test.jar";

        [Test]
        public void JavaShellRunsCommandsUntilTerminated()
        {
            string wkPath = NewWorkspace();
            AddAndCheckin(wkPath, "a.txt", "a");

            // JcmRunner takes the jar from the folder above the workspace base path.
            string basePath = Path.Combine(mWkBasePath, "base");
            Directory.CreateDirectory(basePath);
            // The jar comes from a jcm folder beside the client executable and is placed in
            // mWkBasePath, the parent of basePath.
            File.Copy(Path.Combine(Path.GetDirectoryName(ClientPath), "jcm", JAR), Path.Combine(mWkBasePath, JAR));

            JcmRunner runner = new JcmRunner(basePath, wkPath, SERVER);
            try
            {
                // a.txt was already added and checked in above. A failing command surfaces as an
                // AssertionException whose message carries the command's error text.
                runner.ExecuteCommand("cm add a.txt --silent");
                Assert.Fail("adding a controlled item should fail");
            }
            catch (AssertionException e)
            {
                StringAssert.Contains("already controlled", e.Message);
            }

            // With --nochanges, the output starts with the working changeset spec; the check-in
            // below moves it from cs:1 to cs:2.
            StringAssert.StartsWith("cs:1@", runner.ExecuteCommandWithStringResult("status --nochanges"));
            FSHelper.WriteFile(Path.Combine(wkPath, "b.txt"), "b");
            runner.ExecuteCommand("add b.txt");
            runner.ExecuteCommand("ci");
            StringAssert.StartsWith("cs:2@", runner.ExecuteCommandWithStringResult("status --nochanges"));

            runner.Terminate();
            // A second Terminate is expected not to throw.
            runner.Terminate();
            Assert.IsFalse(Cm.IsRunningUnderJava());
        }
    }
}
