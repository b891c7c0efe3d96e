/*
 * Checks that running processes can be found and sampled. The client test runs a cm command
 * through the shell runner and reads the found process's parent id from /proc to prove that the
 * shell spawned it. The server test starts the server binary itself and expects the by-name lookup
 * to return that same process. Both tests then sample the found process every 50 ms and expect a
 * positive peak working set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class ProcessTests : CmFixture
    {
        [Test]
        public void ClientProcessIsTheShellsChildAndIsMeasured()
        {
            CmdRunner.ExecuteCommand("cm location", mWkBasePath);

            Process client = CodiceProcesses.GetClientProcess();

            Assert.IsNotNull(client);
            Assert.AreNotEqual(CmdRunner.GetCmProcess().Id, client.Id);
            // A stat line reads like "412 (cm) S 400 ...". Splitting on ')' skips the name, which
            // may hold spaces. Field 1 after the trim is the parent id, 400 here, and it must
            // equal the shell's id.
            Assert.AreEqual(CmdRunner.GetCmProcess().Id.ToString(),
                File.ReadAllText(string.Format("/proc/{0}/stat", client.Id)).Split(')')[1].Trim().Split(' ')[1]);

            CmPerformanceCounter counter = new CmPerformanceCounter(client, 50);
            counter.Start();
            Thread.Sleep(400);
            counter.Stop();
            Assert.Greater(counter.GetMaxWorkingSet(), 0);
        }

        [Test]
        public void ServerProcessIsFoundByName()
        {
            Process server = Process.Start(new ProcessStartInfo(
                Path.Combine(Config.GetServerPath(mWkBasePath), "plasticd5")) { UseShellExecute = false });
            try
            {
                // Gives the new server time to show up in the process list before the lookup by
                // name.
                Thread.Sleep(200);
                Process found = CodiceProcesses.GetServerProcess();
                Assert.IsNotNull(found);
                Assert.AreEqual(server.Id, found.Id);
                Assert.IsNull(CodiceProcesses.GetProcessByName("nosuchprocess"));

                CmPerformanceCounter counter = new CmPerformanceCounter(found, 50);
                counter.Start();
                Thread.Sleep(300);
                counter.Stop();
                Assert.Greater(counter.GetMaxWorkingSet(), 0);
            }
            finally
            {
                // Killing the server in finally keeps it from outliving the test when an assertion
                // fails.
                server.Kill();
            }
        }
    }
}
