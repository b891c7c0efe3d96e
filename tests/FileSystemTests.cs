/*
 * Exercises the file-system test utilities: the folder comparator, byte and text file comparison,
 * tree snapshots, existence asserts and the file lock. Each test gets a fresh, uniquely named temp
 * folder from SetUp, which TearDown deletes with all its contents. Tests build their fixtures
 * through Write, which creates any missing parent folders first. The symlink test uses Mono.Unix,
 * so it needs a Unix file system.
 */
using System;
using System.Collections;
using System.IO;

using Mono.Unix;
using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class FileSystemTests
    {
        /// <summary>
        /// This is the root folder for each test; every SetUp reassigns it, so tests never share
        /// files.
        /// </summary>
        string mDir;

        [SetUp]
        public void SetUp()
        {
            // The GUID in N format, 32 hex digits with no dashes, keeps concurrent or leftover
            // runs from colliding on the same folder.
            mDir = Path.Combine(Path.GetTempPath(), "fstests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir);
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Returns the full path so tests can reuse it in asserts and in later writes.
        /// </summary>
        string Write(string relative, string content)
        {
            string path = Path.Combine(mDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Test]
        public void FolderComparatorFindsOneSidedAndDifferentFiles()
        {
            Write("src/same.txt", "same");
            Write("dst/same.txt", "same");
            Write("src/sub/diff.txt", "one");
            Write("dst/sub/diff.txt", "two");
            Write("src/only-src.txt", "x");
            Write("dst/only-dst.txt", "x");
            // These two items exist only under the destination, but they are expected to be
            // skipped: one sits inside a folder named in the excluded-folder list and the other
            // ends with the excluded extension, so neither counts as only-on-destination.
            Write("dst/.plastic/meta", "ignored");
            Write("dst/file.tmp.bak", "ignored");

            FolderComparator comparator = new FolderComparator(Path.Combine(mDir, "src"),
                Path.Combine(mDir, "dst"), new[] { ".plastic" }, new[] { ".bak" });
            IList diffs = comparator.Compare();

            // There are three differences: one file on each side only, and sub/diff.txt, whose
            // contents differ. same.txt matches and the excluded items are not reported.
            Assert.AreEqual(3, diffs.Count);
            AssertDiff(diffs, "only-src.txt", EnumComparationDifferenceType.OnlyOnSource);
            AssertDiff(diffs, "only-dst.txt", EnumComparationDifferenceType.OnlyOnDestination);
            AssertDiff(diffs, Path.Combine("sub", "diff.txt"), EnumComparationDifferenceType.Differents);
            // These figures match the source tree: three files (same.txt, sub/diff.txt,
            // only-src.txt) holding 4 + 3 + 1 = 7 bytes.
            Assert.AreEqual(3, comparator.ItemsNumber);
            Assert.AreEqual(7, comparator.ItemsSize);
        }

        [Test]
        public void FolderComparatorReportsTheFilteredPathsOnlyOnTheDestination()
        {
            Write("src/same.txt", "same");
            Write("dst/same.txt", "same");
            Write("dst/filtered.txt", "x");
            Write("dst/other.txt", "x");

            FolderComparator comparator = new FolderComparator(Path.Combine(mDir, "src"),
                Path.Combine(mDir, "dst"), new string[0], new string[0]);
            // With FilteredPaths set, only destination-only files matching an entry are reported.
            // filtered.txt is reported, but other.txt, also absent from the source, is not, which
            // gives one difference.
            comparator.FilteredPaths = new ArrayList { Path.Combine(mDir, "src", "filtered.txt") };
            IList diffs = comparator.Compare();

            Assert.AreEqual(1, diffs.Count);
            AssertDiff(diffs, "filtered.txt", EnumComparationDifferenceType.OnlyOnDestination);
        }

        [Test]
        public void FolderComparatorComparesSymlinkTargets()
        {
            Write("src/target.txt", "t");
            Write("dst/target.txt", "t");
            Write("src/other.txt", "o");
            Write("dst/other.txt", "o");
            // src/link targets target.txt and dst/link targets other.txt. The link names match but
            // their targets differ, even though the targeted files are identical on both sides.
            new UnixFileInfo(Path.Combine(mDir, "src/target.txt")).CreateSymbolicLink(Path.Combine(mDir, "src/link"));
            new UnixFileInfo(Path.Combine(mDir, "dst/other.txt")).CreateSymbolicLink(Path.Combine(mDir, "dst/link"));

            FolderComparator comparator = new FolderComparator(Path.Combine(mDir, "src"),
                Path.Combine(mDir, "dst"), new string[0], new string[0]);

            Assert.IsTrue(comparator.IsUnixSymlink(Path.Combine(mDir, "src/link")));
            Assert.IsFalse(comparator.IsUnixSymlink(Path.Combine(mDir, "src/target.txt")));

            IList diffs = comparator.Compare();
            // Only the link pair is reported, because the regular files match.
            Assert.AreEqual(1, diffs.Count);
            AssertDiff(diffs, "link", EnumComparationDifferenceType.Differents);
            StringAssert.StartsWith("Symbolic links are not targetting", ((FolderComparationResult)diffs[0]).DifferenceMsg);
        }

        /// <summary>
        /// Passes when any result matches both the name and the type. Names are relative to the
        /// compared roots and use the platform separator, as the callers build them with
        /// Path.Combine.
        /// </summary>
        static void AssertDiff(IList diffs, string item, EnumComparationDifferenceType type)
        {
            foreach (FolderComparationResult diff in diffs)
                if (diff.ItemName == item && diff.Type == type)
                    return;

            Assert.Fail("No {0} difference for {1}", type, item);
        }

        [Test]
        public void FileComparatorComparesTextAndBytes()
        {
            // The files differ only in their final byte, after 5000 identical characters.
            string a = Write("a", new string('x', 5000) + "a");
            string b = Write("b", new string('x', 5000) + "b");
            string c = Write("c", new string('x', 5000) + "a");

            Assert.IsTrue(FileComparator.AreBinaryEquals(a, c));
            Assert.IsFalse(FileComparator.AreBinaryEquals(a, b));
            Assert.IsTrue(FileComparator.AreEquals(a, c));
            // A missing second file is expected to give false rather than throw.
            Assert.IsFalse(FileComparator.AreEquals(a, Path.Combine(mDir, "missing")));
        }

        [Test]
        public void SnapshotsOfTheSameTreeMatchAndDifferAfterAChange()
        {
            Write("tree/a.txt", "a");
            string nested = Write("tree/sub/b.txt", "b");
            string tree = Path.Combine(mDir, "tree");

            FSSnapshot before = SnapshotFactory.CreateSnapshot(tree);
            Assert.IsTrue(SnapshotFactory.CompareSnapshots(before, SnapshotFactory.CreateSnapshot(tree)));

            File.WriteAllText(nested, "changed");
            // CompareSnapshots returns true on a match but reports a mismatch by failing an NUnit
            // assertion, so the changed nested file surfaces as an AssertionException.
            Assert.Throws<AssertionException>(() =>
                SnapshotFactory.CompareSnapshots(before, SnapshotFactory.CreateSnapshot(tree)));
        }

        [Test]
        public void FileSystemAsserts()
        {
            string file = Write("f.txt", "f");

            FSAsserts.CheckFileExists(file);
            FSAsserts.CheckDirectoryExists(mDir);
            FSAsserts.CheckFileDeleted(Path.Combine(mDir, "none"));
            // Both delete checks pass for a path that never existed.
            FSAsserts.CheckDirectoryDeleted(Path.Combine(mDir, "none"));
            Assert.Throws<AssertionException>(() => FSAsserts.CheckFileDeleted(file));
            // A file path does not count as an existing directory.
            Assert.Throws<AssertionException>(() => FSAsserts.CheckDirectoryExists(file));
        }

        [Test]
        public void FileLockKeepsOthersOutUntilUnlocked()
        {
            string file = Write("lock", string.Empty);

            using (FileLock fileLock = new FileLock(file))
            {
                fileLock.ExclusiveLock();
                fileLock.Write(new byte[] { 1, 2, 3 });

                // While the exclusive lock is held, any other open for reading is expected to fail
                // with IOException.
                Assert.Throws<IOException>(() => File.OpenRead(file).Close());
            }

            // Disposing the lock at the end of the using block is expected to release it and leave
            // the written bytes in the file.
            CollectionAssert.AreEqual(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));

            FileLock shared = new FileLock(file);
            // A shared read lock still lets other readers open the file. This instance is never
            // disposed, so UnLock releases it explicitly.
            shared.Lock(FileAccess.Read, FileShare.Read);
            File.OpenRead(file).Close();
            shared.UnLock();
        }
    }
}
