/*
 * Exercises CmdRunner's ways of running cm against real workspaces: the persistent shell, bot
 * mode, the NoShell one-process-per-command path, printed prefixes and waits, cm run outside the
 * shell, and standard input for interactive commands. The CmFixture base gives each test a fresh
 * work folder and a started test context, and it ends the shell in teardown. Tests that change
 * static CmdRunner state, such as bot mode or environment variables, put it back in finally blocks
 * so that later tests run in the default mode. The interactive tests build a conflict by changing
 * one file in two workspaces of the same repository, then answer the prompt.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

using NUnit.Framework;
using PNUnit.Framework;

using cmtest;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class CmdRunnerTests : CmFixture
    {
        [Test]
        public void ShellRunsCommandsThroughOutputFiles()
        {
            string wkPath = NewWorkspace();
            AddAndCheckin(wkPath, "a.txt", "a");

            // After one checkin, the status line names changeset 1.
            string output = CmdRunner.ExecuteCommandWithStringResult("cm status --nochanges", wkPath);
            StringAssert.StartsWith("cs:1@", output);
            Assert.IsNotNull(CmdRunner.GetCmProcess(), "the shell stays up between commands");

            string error;
            // In shell mode the failure message of a failed add is expected on output, not error;
            // the NoShell path puts it on error.
            Assert.AreEqual(1, CmdRunner.ExecuteCommandGetResultOutputAndError(
                "cm add missing.txt", wkPath, out output, out error));
            StringAssert.Contains("does not exist", output);
            Assert.AreEqual(1, CmdRunner.ExecuteCommandWithResult("cm nosuchcommand", wkPath));
            // ExecuteCommand fails through an NUnit assertion on a non-zero result, so the test
            // catches AssertionException.
            Assert.Throws<AssertionException>(() => CmdRunner.ExecuteCommand("cm nosuchcommand", wkPath));

            CmdRunner.TerminateShell();
            Assert.IsNull(CmdRunner.GetCmProcess());
            // Commands still run through CmExecutor after the shell has ended.
            Assert.AreEqual(0, new CmExecutor(wkPath, SERVER).ExecuteResult("cm status --nochanges"));
        }

        [Test]
        public void BotModeReadsResultsFromStandardOutput()
        {
            try
            {
                CmdRunner.SetBotWorkingMode();
                string wkPath = NewWorkspace();
                AddAndCheckin(wkPath, "a.txt", "a");

                CmExecutor executor = new CmExecutor(wkPath, SERVER);
                StringAssert.StartsWith("cs:1@", executor.ExecuteStringResult("cm status --nochanges"));
                // ExecuteResult formats the command with the arguments that follow it.
                Assert.AreEqual(1, executor.ExecuteResult("cm add {0}", "missing.txt"));
            }
            finally
            {
                CmdRunner.TerminateShell();
                // The reflection undoes SetBotWorkingMode so that later tests in the same process
                // use file communication again. If either field name stops matching, GetField
                // returns null and SetValue throws NullReferenceException.
                typeof(CmdRunner).GetField("bSetBotMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                typeof(CmdRunner).Assembly.GetType("Codice.Test.CommandRunner.PlasticCommandRunner").GetField("USE_FILE_COMMUNICATION", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            }
        }

        [Test]
        public void PrintedCommandsCarryThePrefixesAndWaitsTheUserValuesAsk()
        {
            Hashtable userValues = new Hashtable();
            userValues["client_path"] = ClientPath;
            userValues["show_cmd_no"] = "true";
            userValues["cmd_wait_time"] = "10";
            userValues["wait_command"] = "location";
            // Restarts the test context with settings that should number the printed commands and
            // wait after any command matching "location".
            PNUnitServices.Start("prefixes", new string[] { mWkBasePath, SERVER }, userValues);

            string printed = CaptureConsole(() => CmdRunner.ExecuteCommand("cm location", mWkBasePath));

            // Only the tail of the prefix is checked: it ends with "] ", the working folder and
            // "$".
            StringAssert.Contains(string.Format("] {0}$ cm location", mWkBasePath), printed);
            StringAssert.Contains("****** waiting 10 after command", printed);
        }

        [Test]
        public void NoShellRunsOneProcessACommand()
        {
            string wkPath = NewWorkspace();
            // The shell is ended first, so the null check below shows that NoShell never starts
            // one.
            CmdRunner.TerminateShell();

            CmdRunner.NoShell.ExecuteCommand("cm location", wkPath);
            Assert.AreEqual(1, CmdRunner.NoShell.ExecuteCommandWithResult("cm nosuchcommand", wkPath));
            // No checkin has been made yet, so status reports changeset 0.
            StringAssert.StartsWith("cs:0@", CmdRunner.NoShell.ExecuteCommandWithStringResult("cm status --nochanges", wkPath));

            string output, error;
            Assert.AreEqual(1, CmdRunner.NoShell.ExecuteCommandGetResultOutputAndErrorSilent(
                "cm add missing.txt", wkPath, out output, out error));
            StringAssert.Contains("does not exist", error);
            Assert.IsNull(CmdRunner.GetCmProcess());

            Hashtable env = new Hashtable();
            env["CMTEST_VALUE"] = "from-test";
            // The variables reach the processes started after this call. Passing null in the
            // finally clears them so they don't leak into other tests.
            CmdRunner.SetEnvironmentVariables(env);
            try
            {
                StringAssert.Contains("from-test", CmdRunner.NoShell.ExecuteCommandWithStringResult("printenv CMTEST_VALUE", wkPath));
            }
            finally
            {
                CmdRunner.SetEnvironmentVariables(null);
            }
        }

        protected override void AddUserValues(Hashtable userValues)
        {
            // The base SetUp calls this before it starts the test, so the test name picks the
            // setting for that one test only.
            if (TestContext.CurrentContext.Test.Name == "ShellCmFalseRunsCmOutsideTheShell")
                userValues["shell_cm"] = "false";
        }

        [Test]
        public void ShellCmFalseRunsCmOutsideTheShell()
        {
            // Out of the shell, cm is the one in client_path; it is not on the PATH.
            string output = CmdRunner.ExecuteCommandWithStringResult("cm location", mWkBasePath);

            // Out of the shell, the reported location should be the cm under client_path.
            Assert.AreEqual(Path.Combine(ClientPath, "cm"), output.Trim());
            Assert.IsNull(CmdRunner.GetCmProcess());
        }

        [Test, Timeout(30000)]
        public void OneProcessCommandsEndWhateverTheyWriteOrAreGiven()
        {
            // More on standard error than its pipe holds, while standard output stays open.
            string output, error;
            // The runner must drain both streams while the process runs, or it can block on a full
            // pipe; the 30-second Timeout turns such a hang into a failure.
            Assert.AreEqual(0, CmdRunner.NoShell.ExecuteCommandGetResultOutputAndErrorSilent(
                "sh -c \"dd if=/dev/zero of=/dev/stderr bs=1024 count=200; echo done\"", mWkBasePath, out output, out error));
            Assert.AreEqual("done\n", output);
            // dd writes exactly 200 KiB and then its record summary, also to standard error, so
            // error is strictly longer than 200 * 1024.
            Assert.Greater(error.Length, 200 * 1024);

            // An input with a quoted path left open.
            Assert.AreEqual(0, CmdRunner.ExecuteCommandWithInput(
                "cm location", mWkBasePath, "\"c:\\documents and settings\\tester"));
        }

        // Two workspaces change the same file; the second one's update asks which contents to keep.
        string ChangeOnBothWorkspaces(out string secondWk)
        {
            // The first workspace checks in changeset 2 while the second keeps a local edit of the
            // same file based on changeset 1.
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "base");
            secondWk = SecondWorkspace(repName);

            FSHelper.WriteFile(Path.Combine(wkPath, "a.txt"), "checked in");
            CmdRunner.ExecuteCommand("cm ci", wkPath);
            FSHelper.WriteFile(Path.Combine(secondWk, "a.txt"), "local");
            return wkPath;
        }

        [Test]
        public void CommandInputAnswersAQuestion()
        {
            string secondWk;
            ChangeOnBothWorkspaces(out secondWk);

            // Answer "2" is expected to keep the checked-in contents.
            Assert.AreEqual(0, CmdRunner.ExecuteCommandWithInput("cm update .", secondWk, "2"));
            Assert.AreEqual("checked in", File.ReadAllText(Path.Combine(secondWk, "a.txt")));
        }

        [Test]
        public void InteractiveUpdateKeepsTheAnsweredContents()
        {
            string secondWk;
            ChangeOnBothWorkspaces(out secondWk);

            // "9" is no valid choice: the update is expected to fail and leave the local contents
            // alone.
            new InteractiveUpdate().UpdateWithExpectedError(new[] { "9" }, secondWk, SERVER);
            Assert.AreEqual("local", File.ReadAllText(Path.Combine(secondWk, "a.txt")));

            // Answer "1" keeps the local contents, moves the workspace to changeset 2 and leaves
            // a.txt as changed.
            string output = new InteractiveUpdate().Update(new[] { "1" }, secondWk, SERVER);
            StringAssert.Contains("has been changed in the workspace and in cs:2", output);
            Assert.AreEqual("local", File.ReadAllText(Path.Combine(secondWk, "a.txt")));
            Changeset.CheckWorkingChangeset(2, secondWk);
            StatusParser.CheckWorkspaceStatus(SERVER, secondWk, "--changed", "a.txt");
        }

        [Test]
        public void InteractiveApplyShelveTakesTheShelvedContents()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "base");
            string secondWk = SecondWorkspace(repName);

            FSHelper.WriteFile(Path.Combine(wkPath, "a.txt"), "shelved");
            // The shelve id is taken from the command's output and passed to the apply as "sh:"
            // plus the id.
            long shelveId = Changeset.GetShelveIdFromResult(CmdRunner.ExecuteCommandWithStringResult("cm shelve", wkPath));
            FSHelper.WriteFile(Path.Combine(secondWk, "a.txt"), "local");

            // Answer "2" is expected to take the shelved contents over the local ones.
            new InteractiveApplyShelve().ApplyShelveInteractive(new[] { "2" }, secondWk, "sh:" + shelveId, SERVER);

            Assert.AreEqual("shelved", File.ReadAllText(Path.Combine(secondWk, "a.txt")));
        }
    }
}
