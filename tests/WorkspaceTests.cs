/*
 * Checks client configuration files, workspace creation, selectors, changesets and the output
 * parsers against a real client and server. Most tests build a repository with NewWorkspace and
 * AddAndCheckin, then read it from a second workspace or change the selector. They compare files
 * on disk with what the commands and parsers report. Changeset numbers in the assertions follow
 * the order of checkins within each test.
 */
using System;
using System.Collections;
using System.IO;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class WorkspaceTests : CmFixture
    {
        [Test]
        public void ClientAndServerAreFound()
        {
            // The client path is where cm is found, and the server directory is a sibling named
            // "server" next to it.
            Assert.AreEqual(ClientPath, Cm.GetCmLocation());
            Assert.AreEqual(Path.Combine(ClientPath, "cm"), Cm.GetCmExecutable());
            Assert.IsFalse(Cm.IsRunningUnderJava());
            Assert.AreEqual(Path.Combine(Path.GetDirectoryName(ClientPath), "server"), Config.GetServerPath(mWkBasePath));

            string server = NewName("server") + ":8087";
            Config.AddServer(mWkBasePath, server);
            // AddServer appends the server name plus a newline at the end of the servers file.
            StringAssert.EndsWith(server + Environment.NewLine,
                File.ReadAllText(Path.Combine(ClientPath, Config.SERVERS_FILE)));
        }

        [Test]
        public void WorkspaceInfoResetFreesWorkspaceNames()
        {
            // InitWksInfo returns the client location and leaves the workspaces file with only its
            // "// wks" header. The servers file keeps its "// servers" header and lists added
            // servers in call order.
            string cmLocation = Config.InitWksInfo(mWkBasePath);
            Assert.AreEqual(ClientPath, cmLocation);
            Assert.AreEqual("// wks", File.ReadAllText(Path.Combine(cmLocation, Config.WORKSPACES_FILE)));
            Config.AddServer(mWkBasePath, "srvA:8084");
            Config.AddServer(mWkBasePath, "srvB:9095");
            Assert.AreEqual(new[] { "// servers", "srvA:8084", "srvB:9095" },
                File.ReadAllLines(Path.Combine(cmLocation, Config.SERVERS_FILE)));

            Workspace.CreateWorkspace("again", SERVER, mWkBasePath);
            // A second workspace with the same name fails while the first is still recorded.
            Assert.Throws<AssertionException>(() => Workspace.CreateWorkspace("again", SERVER, mWkBasePath));

            // Once CleanWksInfo frees the name, the overload with false and true creates the
            // workspace directory under the base path again.
            Config.CleanWksInfo(cmLocation);
            Workspace.CreateWorkspace("again", SERVER, mWkBasePath, false, true);
            Assert.IsTrue(Directory.Exists(Path.Combine(mWkBasePath, "again")));
        }

        [Test]
        public void ClientConfBackupIsRestored()
        {
            // The default client conf is written in name working mode before the workspace is
            // made, so it starts with files set as read-only.
            string clientConf = Config.GetClientConfAtPath(ClientPath);
            ClientConfiguration.SaveDetaultClientConf(clientConf, SERVER,
                ClientConfiguration.WorkingModes.NameWorkingMode, string.Empty);
            string wkPath = NewWorkspace();

            string backup = Config.SaveClientConfAndGetBackupFile(ClientPath);
            try
            {
                Assert.IsTrue(TestHelper.GetSetFilesAsReadonly(wkPath));
                // Changing the conf on disk is seen by the very next read for the workspace.
                ClientConfiguration.ChangeSetFilesAsReadOnly(clientConf, "no");
                Assert.IsFalse(TestHelper.GetSetFilesAsReadonly(wkPath));
            }
            finally
            {
                Config.RestoreClientConf(ClientPath);
            }

            // Restoring removes the backup file and brings the read-only setting back.
            Assert.IsFalse(File.Exists(backup));
            Assert.IsTrue(TestHelper.GetSetFilesAsReadonly(wkPath));
        }

        [Test]
        public void WorkspacePatternFilesAndServerNames()
        {
            Config.AddIgnoredPattern(mWkBasePath, "*.obj");
            Config.AddIgnoreExclusion(mWkBasePath, "keep.obj");
            Config.AddCloakedPattern(mWkBasePath, "/big");
            Config.AddWritablePattern(mWkBasePath, "*.log");
            Config.AddHiddenChangedExclusion(mWkBasePath, "*.cfg");
            Config.AddReadonlyPattern(mWkBasePath, "*.ro");

            // Each pattern kind goes to its own file. Exclusions gain a "!" prefix, so "keep.obj"
            // becomes "!keep.obj" and "*.cfg" becomes "!*.cfg".
            CollectionAssert.AreEqual(new[] { "*.obj", "!keep.obj" }, File.ReadAllLines(Config.GetIgnoredFilePath(mWkBasePath)));
            CollectionAssert.AreEqual(new[] { "/big" }, File.ReadAllLines(Config.GetCloakedFilePath(mWkBasePath)));
            CollectionAssert.AreEqual(new[] { "*.log" }, File.ReadAllLines(Config.GetWritableFilePath(mWkBasePath)));
            CollectionAssert.AreEqual(new[] { "!*.cfg" }, File.ReadAllLines(Config.GetHiddenChangedFilePath(mWkBasePath)));
            CollectionAssert.AreEqual(new[] { "*.ro" }, File.ReadAllLines(Config.GetReadonlyFilePath(mWkBasePath)));

            string repServer, wkServer;
            // In "wkhost:1;rephost:2", the part before the semicolon is the workspace server and
            // the part after it is the repository server. A single name fills the repository
            // server.
            Config.FillServerNames("wkhost:1;rephost:2", out repServer, out wkServer);
            Assert.AreEqual("rephost:2", repServer);
            Assert.AreEqual("wkhost:1", wkServer);
            Config.FillServerNames("one:1", out repServer, out wkServer);
            Assert.AreEqual("one:1", repServer);
        }

        [Test]
        public void WorkspaceVariantsLoadTheRepository()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "a");

            // The second workspace already holds the file checked in from the first.
            string withSelector = SecondWorkspace(repName);
            Assert.AreEqual("a", File.ReadAllText(Path.Combine(withSelector, "a.txt")));

            // A workspace pointing to the repository loads no files until "cm update" runs.
            string pointing = Workspace.CreateWorkspacePointigToRepository(NewName("wk"),
                Path.Combine(mWkBasePath, "pointing"), repName, SERVER, mWkBasePath);
            CmdRunner.ExecuteCommand("cm update .", pointing);
            Assert.AreEqual("a", File.ReadAllText(Path.Combine(pointing, "a.txt")));

            string common = Workspace.CreateCommonWorkspaceWithSelector(NewName("wk"), SERVER, SERVER,
                mWkBasePath, repName, new SelectorGenerator(SelectorTypes.SelectorLoadTest, repName));
            Assert.IsTrue(File.Exists(Path.Combine(common, "a.txt")));

            // Two revisions on a file prepend "rev Num: 1" above "rev Num: 0" above the original
            // "a", so the newest line ends up on top.
            Workspace.CreateRevisions(Path.Combine(wkPath, "a.txt"), 2, "rev", SERVER, wkPath, true);
            Assert.AreEqual("rev Num: 1" + Environment.NewLine + "rev Num: 0" + Environment.NewLine + "a",
                File.ReadAllText(Path.Combine(wkPath, "a.txt")));

            Directory.CreateDirectory(Path.Combine(wkPath, "dir"));
            CmdRunner.ExecuteCommand("cm add dir", wkPath);
            CmdRunner.ExecuteCommand("cm ci", wkPath);
            // The count 6 adds up as one changeset for a.txt, two for its revisions, one for dir
            // and two for the files f0 and f1 under dir.
            Workspace.CreateRevisions(Path.Combine(wkPath, "dir"), 2, "f", SERVER, wkPath);
            Assert.AreEqual(6, Changeset.GetWorkingChangeset(wkPath));
            Assert.IsTrue(File.Exists(Path.Combine(wkPath, "dir", "f1.txt")));
        }

        [Test]
        public void LinkedSuitesWorkThroughALink()
        {
            Hashtable userValues = new Hashtable();
            userValues["client_path"] = ClientPath;
            userValues["linked_workspaces"] = "true";
            // With "linked_workspaces" set, CreateWorkspace returns a ".link" symbolic link that
            // resolves to a directory holding the workspace metadata folder.
            PNUnit.Framework.PNUnitServices.Start("linked", new string[] { mWkBasePath, SERVER }, userValues);

            string wkPath = Workspace.CreateWorkspace(NewName("wk"), SERVER, mWkBasePath);

            StringAssert.EndsWith(".link", wkPath);
            Assert.IsTrue(new Mono.Unix.UnixSymbolicLinkInfo(wkPath).IsSymbolicLink);
            Assert.IsTrue(Directory.Exists(Path.Combine(wkPath, Config.PLASTIC_WK_DIR)));
        }

        [Test]
        public void SelectorsSwitchBranches()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "a");
            // The task branch starts from changeset 1, so the checkin made after switching to it
            // becomes changeset 2, its head.
            CmdRunner.ExecuteCommand("cm mkbr /main/task --changeset=1", wkPath);

            SelectorGenerator child = new SelectorGenerator(SelectorTypes.SELECTOR_CHILD, repName, "task");
            Selector.SetSelectorAndUpdate(child, wkPath, SERVER);
            AddAndCheckin(wkPath, "b.txt", "b");
            Assert.AreEqual(2, Changeset.GetCsetHeadFromBranch(SERVER, wkPath, "/main/task", repName));

            // Going back to the main selector drops b.txt and returns the workspace to changeset
            // 1.
            string output = Selector.SetSelectorWithUpdateResult(
                new SelectorGenerator(SelectorTypes.SELECTOR, repName), wkPath, SERVER);
            ArrayList updates = ResultParser.GetPathsFromUpdateResult(output);
            Assert.IsFalse(File.Exists(Path.Combine(wkPath, "b.txt")));
            Assert.AreEqual(1, Changeset.GetWorkingChangeset(wkPath));

            // The selector can also be set through a "wk:<name>" spec instead of a path, and it
            // updates the workspace just the same.
            Selector.SetSelectorOnWkSpec(child, "wk:" + Path.GetFileName(wkPath), mWkBasePath, SERVER);
            Assert.IsTrue(File.Exists(Path.Combine(wkPath, "b.txt")));
            Selector.SetSelectorWithSilentUpdateResult(new SelectorGenerator(SelectorTypes.SELECTOR, repName), wkPath, SERVER);
            Assert.IsFalse(File.Exists(Path.Combine(wkPath, "b.txt")));

            // With a pending change, setting the selector is refused, and SetSelectorWithResult
            // returns 1.
            FSHelper.WriteFile(Path.Combine(wkPath, "a.txt"), "pending");
            ResultParser.CheckSetSelectorCannotBePerformedWithChanges(
                Selector.SetSelectorWithStringResult(child, wkPath, SERVER));
            Assert.AreEqual(1, Selector.SetSelectorWithResult(child.SelectorString, wkPath, SERVER));
        }

        [Test]
        public void EverySelectorTypeButTheTripleMountIsGenerated()
        {
            // Index 0 is the repository, and every generated selector quotes it. Only the triple
            // mount type throws NotImplementedException.
            string[] args = { "rep0", "arg1", "arg2", "arg3", "arg4", "arg5", "arg6" };

            foreach (SelectorTypes type in Enum.GetValues(typeof(SelectorTypes)))
            {
                if (type == SelectorTypes.SELECTOR_TRIPLE_MOUNT)
                {
                    Assert.Throws<NotImplementedException>(() => new SelectorGenerator(type, args));
                    continue;
                }

                StringAssert.Contains("\"rep0\"", new SelectorGenerator(type, args).SelectorString, type.ToString());
            }

            // The branch and label type takes arg1 as the branch and arg2 as the label.
            StringAssert.Contains("branch \"arg1\" label \"arg2\"",
                new SelectorGenerator(SelectorTypes.SELECTOR_BRANCH_LABEL, args).SelectorString);

            SelectorGenerator child = new SelectorGenerator(SelectorTypes.SELECTOR_CHILD, "rep", "task");
            // A child of "task" is exposed as "br:/main/task".
            Assert.AreEqual("br:/main/task", child.SelectorBranch);
            Assert.AreEqual("rep", child.SelectorRepository);
            Assert.AreEqual("lb", new SelectorGenerator(SelectorTypes.SELECTOR_ON_LABEL, "rep", "lb").SelectorLabel);
        }

        [Test]
        public void ChangesetsAndFileInfo()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "a");
            FSHelper.WriteFile(Path.Combine(wkPath, "a.txt"), "a2");
            CmdRunner.ExecuteCommand("cm ci -c=\"second one\"", wkPath);

            // The second checkin is changeset 2, with changeset 1 as its parent. Its GUID maps
            // back to 2.
            Changeset.CheckWorkingChangeset(2, wkPath);
            Assert.AreEqual("second one", Changeset.GetComment(2, repName, wkPath));
            Assert.AreEqual(1, Changeset.GetParent(2, repName, SERVER, wkPath));
            Guid guid = Changeset.GetCsetGuid(2, repName, wkPath);
            Assert.AreEqual(2, Changeset.GetCset(guid, repName, wkPath));
            Assert.AreEqual(2, Changeset.GetCsetHeadFromBranch(SERVER, wkPath, "/main"));

            string other = SecondWorkspace(repName);
            // The other workspace is pinned to changeset 1 on main, so a.txt there is at changeset
            // 1 while the head is at 2.
            Selector.SetSelectorAndUpdate(new SelectorGenerator(SelectorTypes.SELECTOR_CHANGESET_ONE_BRANCH,
                repName, "main", "1", "main"), other, SERVER);
            Assert.AreEqual(1, FileInfoParser.GetRevisionChangeset("a.txt", other, SERVER));
            Assert.AreEqual(2, FileInfoParser.GetRevisionHeadChangeset("a.txt", other, SERVER));
        }

        [Test]
        public void OutputChecksOnRealCommands()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            Directory.CreateDirectory(Path.Combine(wkPath, "dir"));
            FSHelper.WriteFile(Path.Combine(wkPath, "dir", "a.txt"), "a");
            CmdRunner.ExecuteCommand("cm add dir dir/a.txt", wkPath);
            CmdRunner.ExecuteCommand("cm ci", wkPath);
            FSHelper.WriteFile(Path.Combine(wkPath, "private.txt"), "p");

            // private.txt passes only in the first list. Moving it into the second list next to
            // dir makes the check fail.
            ResultParser.CheckDirContent(".", new[] { "private.txt" }, new[] { "dir" }, SERVER, wkPath);
            Assert.Throws<AssertionException>(() =>
                ResultParser.CheckDirContent(".", null, new[] { "dir", "private.txt" }, SERVER, wkPath));

            File.Delete(Path.Combine(wkPath, "private.txt"));
            ResultParser.CheckLsTreeFromChangeset(SERVER, wkPath, 1, "/");
            ResultParser.CheckLsTree(SERVER, wkPath, "1", "/dir");
            FSHelper.WriteFile(Path.Combine(wkPath, "dir", "a.txt"), "longer");
            // After a.txt is modified, the tree no longer matches changeset 1.
            Assert.Throws<AssertionException>(() => ResultParser.CheckLsTreeFromChangeset(SERVER, wkPath, 1, "/"));

            string other = SecondWorkspace(repName);
            CmdRunner.ExecuteCommand("cm ci", wkPath);
            FSHelper.WriteFile(Path.Combine(other, "dir", "a.txt"), "other");
            string output, error;
            // The other workspace is behind after the new checkin, so its own checkin returns 1
            // and the output asks for a merge.
            Assert.AreEqual(1, CmdRunner.ExecuteCommandGetResultOutputAndError("cm ci", other, out output, out error));
            ResultParser.MergeNeededForCheckIn(output);

            string updated = CmdRunner.ExecuteCommandWithStringResult("cm update .", wkPath);
            ResultParser.CheckWorkspaceUpToDate(updated);
        }

        [Test]
        public void StatusShowsAddedChangedPrivateAndMoved()
        {
            string wkPath = NewWorkspace();
            AddAndCheckin(wkPath, "changed.txt", "c");
            AddAndCheckin(wkPath, "moved.txt", "m");

            FSHelper.WriteFile(Path.Combine(wkPath, "changed.txt"), "c2");
            CmdRunner.ExecuteCommand("cm mv moved.txt renamed.txt", wkPath);
            FSHelper.WriteFile(Path.Combine(wkPath, "added.txt"), "a");
            CmdRunner.ExecuteCommand("cm add added.txt", wkPath);
            FSHelper.WriteFile(Path.Combine(wkPath, "private.txt"), "p");

            // Each expected change pairs a status code with a path. The move also carries a 100%
            // similarity and both its old and new paths.
            StatusParser.CheckWorkspaceStatus(SERVER, wkPath, string.Empty,
                new Change("AD", Path.Combine(wkPath, "added.txt")),
                new Change("CH", Path.Combine(wkPath, "changed.txt")),
                new Change("PR", Path.Combine(wkPath, "private.txt")),
                new Change("MV", "100%", Path.Combine(wkPath, "moved.txt"), Path.Combine(wkPath, "renamed.txt")));
            // A count can be expected instead of names: one private item here. After the checkin,
            // no changed items are left.
            StatusParser.CheckWorkspaceStatus(SERVER, wkPath, "--private", 1);
            StatusParser.CheckWorkspaceStatus(SERVER, wkPath, "--added", "added.txt");

            CmdRunner.ExecuteCommand("cm ci", wkPath);
            StatusParser.CheckWorkspaceStatus(SERVER, wkPath, "--changed", new string[0]);
        }

        [Test]
        public void WorkspacesOnTheSameChangesetCompareEqual()
        {
            string repName;
            string wkPath = NewWorkspace(out repName);
            AddAndCheckin(wkPath, "a.txt", "a");
            AddAndCheckin(wkPath, "b.txt", "b");
            string other = SecondWorkspace(repName);

            // The comparer passes while both workspaces match. After a.txt changes in only one of
            // them, it fails unless a.txt is ignored.
            WorkspacesComparer comparer = new WorkspacesComparer(SERVER, wkPath, other);
            comparer.CompareFolder(".");

            FSHelper.WriteFile(Path.Combine(wkPath, "a.txt"), "a2");
            CmdRunner.ExecuteCommand("cm ci", wkPath);
            Assert.Throws<AssertionException>(() => comparer.CompareFolder("."));
            comparer.CompareFolderWithIgnores(".", new[] { "a.txt" });
        }
    }
}
