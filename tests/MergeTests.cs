/*
 * Drives end-to-end merges between a task branch and the main branch through the cm client. The
 * cases cover applied changes, an evil twin resolved by renaming, a changeset merge with a
 * strategy, one answer reused for every conflict, the machine-readable find-and-resolve flow, and
 * rejected input. Every test starts from SetUpCase, which leaves the workspace on the case's task
 * branch; changes made there form the source side. After PointToMainBranch, further changes form
 * the destination side. Results are checked both in the merge output text and in the files left in
 * the workspace.
 */
using System.Collections;
using System.IO;

using NUnit.Framework;

using cmtest;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class MergeTests : CmFixture
    {
        /// <summary>
        /// Set by SetUpCase for the current test; Read and the merge helpers work on the workspace
        /// through mWkPath.
        /// </summary>
        string mRepName;
        string mWkPath;
        /// <summary>
        /// Passed by ref to the case set-up, which records the executed cases in it, and later
        /// handed to PrintErrors.
        /// </summary>
        ArrayList mExecutedTests = new ArrayList();

        // A repository with a.txt and b.txt in changeset 1, and the case's task branch loaded.
        string SetUpCase(string caseName)
        {
            mWkPath = NewWorkspace(out mRepName);
            FSHelper.WriteFile(Path.Combine(mWkPath, "a.txt"), "a");
            FSHelper.WriteFile(Path.Combine(mWkPath, "b.txt"), "b");
            // These two files are checked in before the task branch is set up, so they form the
            // shared base that both sides change.
            CmdRunner.ExecuteCommand("cm add a.txt b.txt", mWkPath);
            CmdRunner.ExecuteCommand("cm ci", mWkPath);

            MergeTestHelper.SetUpCaseAndPointToTaskBranch(caseName, SERVER, mWkPath, ref mExecutedTests);
            return MergeTestHelper.GetTaskBranchName(caseName);
        }

        string Read(string file)
        {
            return File.ReadAllText(Path.Combine(mWkPath, file));
        }

        [Test]
        public void TaskBranchChangesAreMergedIntoTheMainBranch()
        {
            string task = SetUpCase("apply");
            MergeTestHelper.Add("new.txt", SERVER, mWkPath);
            MergeTestHelper.AddDirectory("dir", SERVER, mWkPath);
            MergeTestHelper.Mv("a.txt", "dir/a.txt", SERVER, mWkPath);
            MergeTestHelper.Rm("b.txt", SERVER, mWkPath);
            MergeTestHelper.PointToMainBranch("apply", SERVER, mWkPath);
            // Back on main, the file added on the task branch must not be in the workspace yet.
            Assert.IsFalse(File.Exists(Path.Combine(mWkPath, "new.txt")));

            // The plain cm merge output is read as a preview: the adds, moves and deletes are
            // checked in it before MergeTaskBranch applies anything.
            string preview = CmdRunner.ExecuteCommandWithStringResult("cm merge " + task, mWkPath);
            MergeTestHelper.CheckAddsToApply(preview, new[] { "/new.txt", "/dir" });
            MergeTestHelper.CheckMovesToApply(preview, new[] { "/dir/a.txt" });
            MergeTestHelper.CheckDeletesToApply(preview, new[] { "/b.txt" });

            MergeTestHelper.MergeTaskBranch(task, SERVER, mWkPath);

            // The added file holds the helper's default content, because Add was called without a
            // content argument.
            Assert.AreEqual("INITIAL CONTENT OF new.txt", Read("new.txt"));
            Assert.AreEqual("a", Read("dir/a.txt"));
            ResultParser.CheckNotExists(new[] { "a.txt", "b.txt" }, mWkPath);
            // After a clean merge no merge links are left pending, and the repository shows
            // exactly one merge.
            Assert.IsFalse(Config.HasPendingMergeLinks(mWkPath));
            Assert.AreEqual(1, MergeTestHelper.GetMergesOnRepository(mWkPath, SERVER, mRepName).Count);
            // Merging the same branch a second time must report that there is nothing to merge.
            MergeTestHelper.CheckNoMergesDetected(
                CmdRunner.ExecuteCommandWithStringResult("cm merge " + task, mWkPath));
            MergeTestHelper.PrintErrors(mExecutedTests, new Hashtable());
        }

        [Test]
        public void EvilTwinIsResolvedByRenaming()
        {
            string task = SetUpCase("eviltwin");
            MergeTestHelper.Add("t.txt", SERVER, mWkPath, "source");
            MergeTestHelper.PointToMainBranch("eviltwin", SERVER, mWkPath);
            // Adding t.txt independently on both sides creates an evil twin: two distinct items at
            // the same path.
            MergeTestHelper.Add("t.txt", SERVER, mWkPath, "destination");

            string output = MergeTestHelper.InteractiveMergeTaskBranch(task, SERVER, mWkPath,
                MergeTestHelper.GetRenameResolution("t2.txt"));

            string added = MergeTestHelper.GetMergeConflictOpString(MergeConflictOperation.Added, "/t.txt");
            // The same added-item string describes both sides of the conflict.
            MergeTestHelper.CheckEvilTwinConflict(output, added, added);
            Assert.AreEqual("destination", Read("t.txt"));
            // The rename resolution keeps the destination item at t.txt and brings the source item
            // in as t2.txt. The merge stays pending, so merge links remain.
            Assert.AreEqual("source", Read("t2.txt"));
            Assert.IsTrue(Config.HasPendingMergeLinks(mWkPath));
            Assert.IsTrue(ResultParser.HasPendingMergeLinks(mWkPath));
        }

        [Test]
        public void ChangesetMergeWithAStrategyTakesTheSource()
        {
            SetUpCase("fromcset");
            FSHelper.WriteFile(Path.Combine(mWkPath, "a.txt"), "changed on task");
            CmdRunner.ExecuteCommand("cm ci", mWkPath);
            // Read while still on the task branch, right after the check-in, so it names the
            // changeset holding the modification.
            long source = Changeset.GetWorkingChangeset(mWkPath);
            MergeTestHelper.PointToMainBranch("fromcset", SERVER, mWkPath);
            // Deleting a.txt on main while the task branch modified it produces a change/delete
            // conflict.
            MergeTestHelper.Rm("a.txt", SERVER, mWkPath);

            string output = MergeTestHelper.MergeFromCsetWithResolution(source, "recursive",
                SERVER, mWkPath, MergeTestHelper.GetSourceResolution(), false);

            MergeTestHelper.CheckChangeDeleteConflict(output, "Modified /a.txt", "Deleted /a.txt");
            // Choosing the source side brings the file back with the task branch's content.
            Assert.AreEqual("changed on task", Read("a.txt"));
        }

        [Test]
        public void PersistentAnswerResolvesEveryConflict()
        {
            string task = SetUpCase("persistent");
            MergeTestHelper.Mv("a.txt", "a-task.txt", SERVER, mWkPath);
            MergeTestHelper.Mv("b.txt", "b-task.txt", SERVER, mWkPath);
            MergeTestHelper.PointToMainBranch("persistent", SERVER, mWkPath);
            MergeTestHelper.Mv("a.txt", "a-main.txt", SERVER, mWkPath);
            // Each file is moved to a different name on each side, which yields two divergent-move
            // conflicts.
            MergeTestHelper.Mv("b.txt", "b-main.txt", SERVER, mWkPath);

            // One destination answer is applied to every conflict, so both files end up with their
            // main-branch names.
            string output = MergeTestHelper.MergeTaskBranchWithAllSameResolution(task, SERVER, mWkPath,
                MergeTestHelper.GetDestinationResolution());

            MergeTestHelper.CheckDivergentMoveConflict(output,
                MergeTestHelper.GetMergeConflictMoveString("/a.txt", "/a-task.txt"),
                MergeTestHelper.GetMergeConflictMoveString("/a.txt", "/a-main.txt"));
            ResultParser.CheckExists(new[] { "a-main.txt", "b-main.txt" }, mWkPath);
            ResultParser.CheckNotExists(new[] { "a-task.txt", "b-task.txt" }, mWkPath);
        }

        [Test]
        public void MachineReadableConflictIsFoundAndResolved()
        {
            string task = SetUpCase("machine");
            MergeTestHelper.Mv("a.txt", "a-task.txt", SERVER, mWkPath);
            MergeTestHelper.PointToMainBranch("machine", SERVER, mWkPath);
            MergeTestHelper.Mv("a.txt", "a-main.txt", SERVER, mWkPath);
            string resultFile = Path.Combine(mWkBasePath, "result.txt");
            string solvedFile = Path.Combine(mWkBasePath, "solved.txt");

            string found = MergeTestHelper.EclipseFindMergeTaskBranch(task, SERVER, mWkPath, resultFile, solvedFile);
            MergeTestHelper.CheckEclipseConflict(found, "DIVERGENT_MOVE", "/a-task.txt", "/a-main.txt");
            // Returns the conflict's number in the listing, which the resolve call below uses to
            // address it.
            int conflict = MergeTestHelper.CheckEclipseContainsConflict(found, "DIVERGENT_MOVE", "/a-task.txt", "/a-main.txt");
            Assert.IsTrue(File.Exists(resultFile));

            // Merging before the conflict is resolved reports it as not resolved and leaves the
            // destination file in place.
            string unsolved = MergeTestHelper.EclipseMergeTaskBranch(task, SERVER, mWkPath, resultFile, solvedFile);
            StringAssert.Contains("is not resolved", unsolved);
            Assert.IsTrue(File.Exists(Path.Combine(mWkPath, "a-main.txt")));

            // Resolving by renaming replaces both moved names with the new one.
            MergeTestHelper.EclipseResolveMergeTaskBranchConflictRenaming(task, SERVER, mWkPath,
                resultFile, solvedFile, conflict, "a-renamed.txt");
            ResultParser.CheckExists(new[] { "a-renamed.txt" }, mWkPath);
            ResultParser.CheckNotExists(new[] { "a-main.txt", "a-task.txt" }, mWkPath);
        }

        [Test]
        public void UnfittingAnswerOrUnknownSourceFails()
        {
            string task = SetUpCase("error");
            MergeTestHelper.Add("t.txt", SERVER, mWkPath, "source");
            MergeTestHelper.PointToMainBranch("error", SERVER, mWkPath);
            MergeTestHelper.Add("t.txt", SERVER, mWkPath, "destination");

            // An answer outside the offered choices must fail, and so must a source branch that
            // does not exist.
            MergeTestHelper.InteractiveMergeTaskBranchWithExpectedError(task, SERVER, mWkPath, new[] { "7" });
            MergeTestHelper.InteractiveMergeTaskBranchWithExpectedError("/nosuchbranch", SERVER, mWkPath, new[] { "1" });

            // Neither failed attempt may change the destination file or leave merge links behind.
            Assert.AreEqual("destination", Read("t.txt"));
            Assert.IsFalse(Config.HasPendingMergeLinks(mWkPath));
        }
    }
}
