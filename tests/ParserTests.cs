/*
 * Feeds hand-made command output to the result parsers and the merge-output checks, so no server
 * or workspace is needed. Each test pairs calls that pass with calls expected to throw
 * AssertionException. This pins down both what a parser accepts and what it rejects.
 */
using System;
using System.Collections;
using System.IO;

using NUnit.Framework;

using cmtest;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class ParserTests
    {
        [Test]
        public void ListResultsDropOneTrailingNewLineAndSplitAnyLineEnd()
        {
            // Mixed \r\n, \r and \n all end lines. Only one trailing line end is dropped, so
            // "a\n\n" keeps an empty second entry.
            CollectionAssert.AreEqual(new[] { "a", "b", "c" }, ResultParser.GetListResults("a\r\nb\rc\r\n"));
            CollectionAssert.AreEqual(new[] { "a", "" }, ResultParser.GetListResults("a\n\n"));
            // The true flag lower-cases each entry, so AB becomes ab.
            CollectionAssert.AreEqual(new[] { "ab" }, ResultParser.GetListResults("AB\n", true));
            // Empty input gives an empty list, not a list holding one empty entry.
            Assert.AreEqual(0, ResultParser.GetListResults(string.Empty).Count);
        }

        [Test]
        public void UpdatePathsSkipTheUpToDateLine()
        {
            string wk = Path.Combine(Path.GetTempPath(), "wk");
            // Only the Downloaded and Created directory lines carry paths; the up-to-date line and
            // the unrelated last line give none.
            string output = string.Format(
                "The workspace {0} is up-to-date\nDownloaded {1} from cs:1\nCreated directory {2}\nother\n",
                wk, Path.Combine(wk, "a.txt"), Path.Combine(wk, "dir"));

            ArrayList updates = ResultParser.GetPathsFromUpdateResult(output);

            ResultParser.CheckExpectedUpdates(new[] { "a.txt", "dir" }, updates, wk);
            // The expected names must match the updates as a whole, so leaving out dir fails.
            Assert.Throws<AssertionException>(() =>
                ResultParser.CheckExpectedUpdates(new[] { "a.txt" }, updates, wk));
            // The up-to-date check accepts this output, which holds the up-to-date line.
            ResultParser.CheckWorkspaceUpToDate(output);
        }

        [Test]
        public void LsCheckNeedsEveryItemWithItsKind()
        {
            // These are parallel arrays: each type belongs to the name at the same index. So p.txt
            // is private, and a.txt and b.txt are at cs:1 and cs:2.
            string[] types = { "Private", "cs:1", "cs:2" };
            ArrayList names = new ArrayList(new[] { "p.txt", "a.txt", "b.txt" });

            ResultParser.CheckCommandLs(types, names, new[] { "p.txt" }, new[] { "a.txt", "b.txt" },
                new[] { "cs:1", "cs:2" });

            // Three cases fail: swapping which names are private, passing null for the private
            // list while p.txt is listed, and giving changesets that do not match by position.
            Assert.Throws<AssertionException>(() => ResultParser.CheckCommandLs(
                types, names, new[] { "a.txt" }, new[] { "p.txt", "b.txt" }));
            Assert.Throws<AssertionException>(() => ResultParser.CheckCommandLs(
                types, names, null, new[] { "a.txt", "b.txt" }));
            Assert.Throws<AssertionException>(() => ResultParser.CheckCommandLs(
                types, names, new[] { "p.txt" }, new[] { "a.txt", "b.txt" }, new[] { "cs:2", "cs:2" }));
        }

        [Test]
        public void QueryResultsCountTheTotalLine()
        {
            // The rows are followed by a blank line and a Total line. Names compare ignoring case,
            // and the count overload accepts output without a final line end.
            ResultParser.CheckSimpleQueryResult("One\nTwo\n\nTotal: 2\n", new[] { "one", "two" });
            ResultParser.CheckSimpleQueryResult("One\n\nTotal: 1", 1);
            // Leading spaces are trimmed, duplicates are removed and the numbers are sorted, so "
            // 3\n1\n3\n" gives 1, 3.
            CollectionAssert.AreEqual(new[] { 1, 3 }, ResultParser.GetSortedNumbersFromQueryResult(" 3\n1\n3\n"));
            ResultParser.CheckCommandResultStartsWithLines("a\nb\nc", "a", "b");
            ResultParser.CheckCommandResultContainsMessage("b", "a\nb\n");
            Assert.Throws<AssertionException>(() => ResultParser.CheckCommandResultContainsMessage("x", "a\nb"));
            // The two progress lines are stripped, and the rest is returned unchanged, including
            // its line end.
            Assert.AreEqual("Downloaded x\n", ResultParser.GetCleanSwithToResult(
                "Performing switch operation...\r\nSetting the new selector...\nDownloaded x\n"));
            // The database name is the repository name and its listed id joined by an underscore,
            // so "7 rep ..." gives rep_7.
            Assert.AreEqual("rep_7", ResultParser.ObtainRepDbNameFromListReps("rep", "7 rep localhost:8084\n"));
        }

        [Test]
        public void CheckinAndShelveSpecsGiveTheirNumbers()
        {
            string checkin = "Checking in\nCreated changeset cs:12@br:/main@rep:other@repserver:s:8084\n" +
                "Created changeset cs:13@br:/main@rep:mine@repserver:s:8084\n";

            // Without a repository filter, the last created changeset wins: 13.
            Assert.AreEqual(13, Changeset.GetChangesetFromCheckinResult(checkin));
            Assert.AreEqual(12, Changeset.GetRepChangesetFromCheckinResult(checkin, "cs:", "other"));
            // -1 marks a repository with no created changeset in the output.
            Assert.AreEqual(-1, Changeset.GetRepChangesetFromCheckinResult(checkin, "cs:", "none"));
            // The number is read between the sh: prefix and the first @.
            Assert.AreEqual(4, Changeset.GetShelveIdFromResult("sh:4@rep:mine@repserver:s:8084"));
            Assert.AreEqual(9, Changeset.GetChangesetFromMergeToResult("merging\nCreated changeset 9\n"));
        }

        [Test]
        public void StatusChangesCompareTypesAsSetsAndMovesBySource()
        {
            // These are the actual changes as status reports them: a combined type, and a move
            // with a similarity value.
            Change[] actual = {
                new Change("CO+CH", "/wk/a.txt"),
                new Change("MV", "100%", "/wk/old", "/wk/new") };

            // Combined types match as sets, so CH+CO equals CO+CH, and the 100% value is not
            // compared.
            StatusParser.CheckSameChanges(new[] {
                new Change("CH+CO", "/wk/a.txt"), new Change("MV", "/wk/old", "/wk/new") }, actual);
            // Changes given with only a path match on the path alone; for the move, the
            // destination path is the one compared.
            StatusParser.CheckSameChanges(new[] { new Change("/wk/a.txt"), new Change("/wk/new") }, actual);

            // A type missing from the set fails, and so does a move from a different source, even
            // with the same destination.
            Assert.Throws<AssertionException>(() => StatusParser.CheckSameChanges(new[] {
                new Change("CH", "/wk/a.txt"), new Change("/wk/new") }, actual));
            Assert.Throws<AssertionException>(() => StatusParser.CheckSameChanges(new[] {
                new Change("/wk/a.txt"), new Change("MV", "/wk/other", "/wk/new") }, actual));
            // ToString prints the type, the similarity, the source, an arrow, and the destination.
            Assert.AreEqual("MV 100% /wk/old -> /wk/new", actual[1].ToString());
        }

        [Test]
        public void MergeOutputChecks()
        {
            // The output has one line per kind of merge action plus an evil twin block. /b#cs:3
            // carries a revision suffix that the delete check ignores, so "/b" matches it.
            string output =
                "The item /a.txt has been added on source and will be added as result of the merge\n" +
                "The item /b#cs:3 has been deleted on source and will be deleted as result of the merge\n" +
                "The item /c has been moved to /d/c on source and will be moved as result of the merge\n" +
                "The file /e.txt was modified on source and will replace the destination version\n" +
                "Evil twin conflict\nSource: Added /t.txt#cs:4\nDestination: Added /t.txt\n";

            MergeTestHelper.CheckAddsToApply(output, new[] { "/a.txt" });
            MergeTestHelper.CheckDeletesToApply(output, new[] { "/b" });
            MergeTestHelper.CheckMovesToApply(output, new[] { "/d/c" });
            MergeTestHelper.CheckChangesToApply(output, new[] { "/e.txt" });
            // An empty list passes when the output reports no discarded deletes.
            MergeTestHelper.CheckDiscardedDeletes(output, new string[0]);
            MergeTestHelper.CheckEvilTwinConflict(output,
                MergeTestHelper.GetMergeConflictOpString(MergeConflictOperation.Added, "/t.txt"),
                MergeTestHelper.GetMergeConflictOpString(MergeConflictOperation.Added, "/t.txt"));

            Assert.Throws<AssertionException>(() => MergeTestHelper.CheckAddsToApply(output, new[] { "/x" }));
            Assert.Throws<AssertionException>(() => MergeTestHelper.CheckDivergentMoveConflict(output,
                MergeTestHelper.GetMergeConflictMoveString("/a", "/b"), "Deleted /a"));
            // Output listing changes does not count as a no-merge result; only the plain message
            // below passes.
            Assert.Throws<AssertionException>(() => MergeTestHelper.CheckNoMergesDetected(output));
            MergeTestHelper.CheckNoMergesDetected("No merges detected\n");
        }

        [Test]
        public void MachineReadableMergeRecords()
        {
            string sep = "def#_#sep";
            // Each record opens with start@_@line and closes with new@_@line, with fields split by
            // def#_#sep. The first three records give the source, base and destination changesets.
            // The fourth is conflict 4: its type, then the source and destination paths.
            string output = "start@_@lineSOURCE" + sep + "cs:2new@_@line" +
                "start@_@lineBASE" + sep + "cs:1new@_@line" +
                "start@_@lineDESTINATION" + sep + "cs:3new@_@line" +
                "start@_@line4" + sep + MergeTestHelper.ADD_ON_SRC_CONFLICT + "/a.txt" + sep + "/a.txt" + "new@_@line";

            // The destination path may be left out.
            MergeTestHelper.CheckEclipseConflict(output, MergeTestHelper.ADD_ON_SRC_CONFLICT, "/a.txt");
            MergeTestHelper.CheckEclipseConflict(output, MergeTestHelper.ADD_ON_SRC_CONFLICT, "/a.txt", "/a.txt");
            // The contains check returns the conflict's number, or -1 when the type or paths do
            // not match.
            Assert.AreEqual(4, MergeTestHelper.CheckEclipseContainsConflict(
                output, MergeTestHelper.ADD_ON_SRC_CONFLICT, "/a.txt", "/a.txt"));
            Assert.AreEqual(-1, MergeTestHelper.CheckEclipseContainsConflict(
                output, MergeTestHelper.FILE_CONFLICT, "/a.txt", "/a.txt"));
            Assert.Throws<AssertionException>(() =>
                MergeTestHelper.CheckEclipseConflict(output, MergeTestHelper.MOVE_ON_SRC_CONFLICT, "/a.txt"));
        }

        [Test]
        public void AclListingByColumns()
        {
            // The columns are padded to fixed widths, and the second row leaves Inherited empty.
            string listing =
                "ACL: 42\n" +
                "User      Permission    Allowed  Denied  Inherited         \n" +
                "tester    checkin       Yes      No      repserver:local   \n" +
                "other     rmrepository  No       Yes                       \n";

            ShowAclParser parser = new ShowAclParser(listing);

            // The id is read from the ACL: header line; without that line, GetAclId returns -1.
            Assert.AreEqual(42, parser.GetAclId());
            parser.CheckPermissionExists("tester", true, false, "checkin");
            parser.CheckPermissionExists("other", false, true, "rmrepository");
            // The allowed and denied flags must both match the row.
            Assert.Throws<AssertionException>(() => parser.CheckPermissionExists("tester", false, true, "checkin"));
            Assert.AreEqual(-1, new ShowAclParser("User Permission Allowed Denied Inherited\n").GetAclId());
        }
    }
}
