/*
 * Exercises the TestHelper wrappers that run a test body. PNUnitServices.Start first sets the
 * parameters, which the wrappers then hand to the delegate as arguments. The tests record those
 * arguments in locals and assert on them after the wrapper returns. They also check what a wrapper
 * prints and rethrows when the body fails or is ignored. The last test covers the backend lookups
 * and the platform and suite checks that skip a test by throwing IgnoreException.
 */
using System;
using System.Collections;
using System.IO;

using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class RunnerTests : CmFixture
    {
        [Test]
        public void RunTestHandsTheParamsAndCleansUp()
        {
            // The locals are captured by the delegate, so their values can be checked once RunTest
            // has returned.
            string seenTest = null, seenRepServer = null, seenWkServer = null, seenBase = null;

            TestHelper.RunTest("RunTestMethod", delegate (string testName, string repservername,
                string wkservername, string wkbasepath)
            {
                seenTest = testName;
                seenRepServer = repservername;
                seenWkServer = wkservername;
                seenBase = wkbasepath;
                Workspace.CreateWorkspace("runtestwk", wkservername, wkbasepath);
            });

            // The name handed over is that of the running NUnit test, not the "RunTestMethod"
            // label passed in.
            Assert.AreEqual("RunTestHandsTheParamsAndCleansUp", seenTest);
            Assert.AreEqual(SERVER, seenRepServer);
            Assert.AreEqual(SERVER, seenWkServer);
            Assert.AreEqual(mWkBasePath, seenBase);
            // After the run, the shell process is gone and the workspaces file holds only its "//
            // wks" header, so the workspace made inside the body is no longer listed.
            Assert.IsNull(CmdRunner.GetCmProcess(), "the shell ends with the test");
            Assert.AreEqual("// wks", File.ReadAllText(Path.Combine(ClientPath, Config.WORKSPACES_FILE)));
        }

        [Test]
        public void RunTestReportsAFailure()
        {
            // CaptureConsole returns what the wrapper printed, while Assert.Throws confirms that
            // the body's exception still escapes RunTest.
            string printed = CaptureConsole(() => Assert.Throws<InvalidOperationException>(() =>
                TestHelper.RunTest("FailingMethod", delegate { throw new InvalidOperationException("boom"); })));

            StringAssert.Contains("Test FailingMethod failed", printed);
            StringAssert.Contains("Message: boom", printed);
        }

        [Test]
        public void RunLoadTestMakesTheWorkspaceOnTheRepository()
        {
            string repName = NewName("rep");
            Repository.CreateRepository(SERVER, SERVER, mWkBasePath, repName);
            AddAndCheckin(SecondWorkspace(repName), "a.txt", "a");

            // The arguments are the base path, server, repository, workspace name "loadwk*", file
            // count 3 and seed 7. The client path travels as a user value.
            PNUnitServices.Start("load", new string[] { mWkBasePath, SERVER, repName, "loadwk*", "3", "7" },
                new Hashtable { { "client_path", ClientPath } });

            string seenWk = null;
            int seenFiles = 0, seenSeed = 0;
            TestHelper.RunLoadTest("LoadMethod", delegate (string wkpath, string wkservername, int files, int seed)
            {
                seenWk = wkpath;
                seenFiles = files;
                seenSeed = seed;
                Assert.IsTrue(File.Exists(Path.Combine(wkpath, "a.txt")));
            });

            // The star is not expanded: the path is the base path joined with the literal
            // "loadwk*". No plain "loadwk" directory is left behind afterwards.
            Assert.AreEqual(Path.Combine(mWkBasePath, "loadwk*"), seenWk);
            Assert.AreEqual(3, seenFiles);
            Assert.AreEqual(7, seenSeed);
            Assert.IsFalse(Directory.Exists(Path.Combine(mWkBasePath, "loadwk")));
        }

        [Test]
        public void DistributedAndBotTestsGetTheirServers()
        {
            // The two servers given here arrive as rep1 and rep2 in the distributed delegate.
            PNUnitServices.Start("distributed", new string[] { mWkBasePath, "rep1:8084", "rep2:8085" },
                new Hashtable { { "client_path", ClientPath } });

            string first = null, second = null;
            TestHelper.RunDistributedTest("DistributedMethod", delegate (string testName, string rep1,
                string rep2, string wkbasepath)
            {
                first = rep1;
                second = rep2;
            });
            Assert.AreEqual("rep1:8084", first);
            Assert.AreEqual("rep2:8085", second);

            // CheckIsWindows throws IgnoreException on this platform. The wrapper prints an
            // IGNORED line for the test and lets the exception through.
            string printed = CaptureConsole(() => Assert.Throws<IgnoreException>(() =>
                TestHelper.RunDistributedTest("IgnoredMethod", delegate { TestHelper.CheckIsWindows("needs windows"); })));
            StringAssert.Contains("IgnoredMethod distributed IGNORED", printed);

            string wkServer = null;
            // The bot wrapper reads the same parameters and passes the first server, "rep1:8084",
            // as the workspace server.
            TestHelper.RunBotTest("BotMethod", delegate (string testName, string repservername,
                string wkservername, string wkbasepath)
            {
                wkServer = wkservername;
            });
            Assert.AreEqual("rep1:8084", wkServer);
        }

        [Test]
        public void ServerBackendMessagesAndSkips()
        {
            // With a null server, the "jet" notice makes port 8084 report Jet. A name with no port
            // or an empty name gives no backend, and port 9999 is not Jet.
            TestHelper.NotifyServerBackend(null, "jet");
            Assert.IsTrue(TestHelper.IsJetBackend("localhost:8084"));
            Assert.IsNull(TestHelper.GetServerBackend("no-port"));
            Assert.IsNull(TestHelper.GetServerBackend(string.Empty));
            Assert.IsFalse(TestHelper.IsJetBackend("localhost:9999"));

            // In this run these calls return without throwing, and the OS version string ends in
            // "(64 bits)".
            TestHelper.EnterBarrier("ANY");
            TestHelper.RestartServer(true);
            TestHelper.RestartServerNoCleanClient();
            TestHelper.InitLog("skips");
            StringAssert.EndsWith("(64 bits)", TestHelper.GetOSVersion());

            TestHelper.CheckIsNotWindows();
            TestHelper.CheckIsNotMac("mac");
            TestHelper.CheckIsNonDistributed("localhost:8084");
            TestHelper.CheckIsNonDistributed("127.0.0.1:8084");
            TestHelper.CheckIsNotJavaClient("java");
            TestHelper.CheckIsNotSubmodulesSuite("submodules");
            TestHelper.CheckIsNotFips();
            Assert.Throws<IgnoreException>(() => TestHelper.CheckIsWindows());
            Assert.Throws<IgnoreException>(() => TestHelper.CheckIsNonDistributed("192.0.2.1:8084"));

            // Starting again with "fips" and "submodules" user values turns those two checks into
            // IgnoreException.
            PNUnitServices.Start("fips", new string[] { mWkBasePath, SERVER },
                new Hashtable { { "fips", "true" }, { "submodules", "yes" } });
            Assert.Throws<IgnoreException>(() => TestHelper.CheckIsNotFips());
            Assert.Throws<IgnoreException>(() => TestHelper.CheckIsNotSubmodulesSuite("submodules"));
        }
    }
}
