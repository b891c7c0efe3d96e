/*
 * Checks the path and string helpers: building slash-separated repository paths, mapping them
 * under a workspace root, and turning client paths back into repository paths. It also covers
 * small string, encoding and timing rules.
 */
using System;
using System.IO;
using System.Text;

using NUnit.Framework;

using cmtest;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class PathTests
    {
        [Test]
        public void CmPathsAreRootedAndSlashSeparated()
        {
            // With no parts, the root "/" is returned; otherwise the parts are joined after a
            // leading slash.
            Assert.AreEqual("/", CmPath.BuildCmPath());
            Assert.AreEqual("/src/main.cs", CmPath.BuildCmPath("src", "main.cs"));
            // A null argument is also treated as the root.
            Assert.AreEqual("/", WorkspacePath.CombineCmPath(null));
            Assert.AreEqual("/a/b", WorkspacePath.CombineCmPath("a", "b"));
            Assert.AreEqual("/dir/item", MergeTestHelper.GetCmPath("dir", "item"));
            // A part that already starts with a slash does not get a second one.
            Assert.AreEqual("/dir", MergeTestHelper.GetCmPath("/dir"));
        }

        [Test]
        public void WorkspacePathMapsCmPathsUnderTheRoot()
        {
            WorkspacePath wkPath = new WorkspacePath("wk");
            // A relative root is made absolute against the current directory.
            string root = Path.GetFullPath("wk");

            Assert.AreEqual(root, wkPath.RootPath);
            Assert.AreEqual(root, wkPath.GetPath("/"));
            // A slash path and separate parts map to the same platform path under the root.
            Assert.AreEqual(Path.Combine(root, Path.Combine("src", "a.cs")), wkPath.GetPath("/src/a.cs"));
            Assert.AreEqual(Path.Combine(root, Path.Combine("src", "a.cs")), wkPath.GetPath("src", "a.cs"));
        }

        [Test]
        public void ClientPathsBecomeCmPathsInsideTheWorkspace()
        {
            string wk = Path.Combine(Path.GetTempPath(), "wk");

            // The workspace root itself, even with a trailing separator, maps to "/", while a path
            // outside the workspace throws.
            Assert.AreEqual("/", MergeTestHelper.ClientToCM(wk + Path.DirectorySeparatorChar, wk));
            Assert.AreEqual("/a/b.txt", MergeTestHelper.ClientToCM(Path.Combine(wk, Path.Combine("a", "b.txt")), wk));
            Assert.Throws<Exception>(() => MergeTestHelper.ClientToCM("/elsewhere/a", wk));
        }

        [Test]
        public void TestHelperStringRules()
        {
            // Backslashes become forward slashes.
            Assert.AreEqual("a/b/c", TestHelper.GetPath("a\\b/c"));
            Assert.AreEqual("/x/Y", TestHelper.FixUnitDrive("/x/Y"));
            // CleanString trims spaces, tabs and line ends from both ends.
            Assert.AreEqual("Text", TestHelper.CleanString(" \t\r\nText\n "));
            // The assert expects the case to be kept.
            Assert.AreEqual("MiXed", TestHelper.ToLowerIfWindows("MiXed"));
            Assert.AreEqual("/rule", FilterRuleTranslator.GetFullPathRule("rule"));
            Assert.AreEqual("caf\u00e9", TestHelper.GetEncodedString("caf\u00e9", Encoding.UTF8, Encoding.Unicode));
            // Converting to ASCII replaces é, which ASCII cannot hold, with "?".
            Assert.AreEqual("caf?", TestHelper.GetEncodedString("caf\u00e9", Encoding.UTF8, Encoding.ASCII));
            // A missing XML file gives false rather than an exception.
            Assert.IsFalse(TestHelper.OpenXMLContent(Path.Combine(Path.GetTempPath(), "none.xml")));
        }

        [Test]
        public void WaitUntilNextSecondSleepsOnlyWithinTheSecond()
        {
            int start = Environment.TickCount;
            // Started at the current tick, the wait lasts at least a full 1000 ms.
            TestHelper.WaitUntilNextSecond(start);
            Assert.GreaterOrEqual(Environment.TickCount - start, 1000);

            start = Environment.TickCount;
            // A start 5000 ms in the past is already more than a second ago, so the call returns
            // almost at once, in under 500 ms.
            TestHelper.WaitUntilNextSecond(start - 5000);
            Assert.Less(Environment.TickCount - start, 500);
        }
    }
}
