/*
 * Captures a directory tree into memory and compares two captures inside NUnit tests. FSDirectory
 * loads its files' bytes and its subdirectories recursively when constructed. The Equals overrides
 * on FSSnapshot, FSDirectory and FSFile assert field by field, so a mismatch fails the test with a
 * message rather than returning false. CompareSnapshots therefore either returns true or throws an
 * assertion failure.
 */
using System;
using System.Collections;
using System.IO;

using NUnit.Framework;

namespace Codice.Test
{
    public class SnapshotFactory
    {
        /// <summary>
        /// Reads the whole tree under path at once; later changes on disk are not reflected.
        /// </summary>
        public static FSSnapshot CreateSnapshot(string path)
        {
            return new FSSnapshot(path);
        }

        public static bool CompareSnapshots(FSSnapshot s1, FSSnapshot s2)
        {
            return s1.Equals(s2);
        }
    }

    public class FSSnapshot
    {
        public FSDirectory Directory;

        public FSSnapshot(string path)
        {
            Directory = new FSDirectory(path);
        }

        public override bool Equals(object obj)
        {
            Assert.IsTrue(obj is FSSnapshot, "object is not FSSnapshot");

            // Assert.AreEqual on the two directories ends up in FSDirectory.Equals, which performs
            // the recursive comparison.
            Assert.AreEqual(Directory, ((FSSnapshot)obj).Directory, "directories are not equal");

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class FSDirectory
    {
        public string DirectoryPath;
        public IList Files;
        public IList Directories;

        /// <summary>
        /// File order comes from Directory.GetFiles and subdirectory order from
        /// FSHelper.GetDirectories. Equals compares entries by index, so both sides must list them
        /// in the same order.
        /// </summary>
        public FSDirectory(string path)
        {
            DirectoryPath = path;

            Files = new ArrayList();
            string[] filePaths = Directory.GetFiles(path);

            foreach (string filePath in filePaths)
                Files.Add(new FSFile(filePath));

            this.Directories = new ArrayList();
            IList directories = FSHelper.GetDirectories(path, "*");

            foreach (string directoryPath in directories)
                this.Directories.Add(new FSDirectory(directoryPath));
        }

        public override bool Equals(object obj)
        {
            Assert.IsTrue(obj is FSDirectory, "The object is not FSDirectory");

            FSDirectory d = obj as FSDirectory;
            // The whole path string is compared, unlike FSFile, which compares only file names, so
            // both snapshots must be taken from the same path.
            Assert.AreEqual(DirectoryPath, d.DirectoryPath, "directories are not equal");

            // Counts are checked before the index loops so that neither loop runs past the end of
            // the other list.
            Assert.AreEqual(Directories.Count, d.Directories.Count, "directories don't have the same number of child directories");
            Assert.AreEqual(Files.Count, d.Files.Count, "directories don't have the same number of files");

            for (int i = 0; i < Files.Count; i++)
                Assert.AreEqual(Files[i], d.Files[i], "Files are not equal");

            // No message is given here; a nested failure reports its own message.
            for (int i = 0; i < Directories.Count; i++)
                Assert.AreEqual(Directories[i], d.Directories[i]);

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class FSFile
    {
        public string FilePath;
        public byte[] Content;

        /// <summary>
        /// The whole file content is read into memory at construction.
        /// </summary>
        public FSFile(string path)
        {
            FilePath = path;
            Content = FSHelper.ReadFileBytes(path);
        }

        public override bool Equals(object obj)
        {
            Assert.IsTrue(obj is FSFile, "object is not FSFile");

            FSFile fs = obj as FSFile;
            // Only the file names are compared, so files in different folders with the same name
            // and bytes match.
            string fsFileName = System.IO.Path.GetFileName(FilePath);
            string fileName = System.IO.Path.GetFileName(fs.FilePath);
            Assert.AreEqual(
                fsFileName, fileName,
                "{0} and {1} don't have the same path", FilePath, fs.FilePath);

            bool areBytesEqual = CompareBytes(fs);
            Assert.IsTrue(areBytesEqual,
                "{0} and {1} don't have the same content", FilePath, fs.FilePath);

            return true;
        }

        bool CompareBytes(FSFile fs)
        {
            // The length check lets a size mismatch return false without comparing bytes; for
            // example, 3 bytes against 4 fails here immediately.
            if (fs.Content.Length != Content.Length)
                return false;

            for (int i = 0; i < Content.Length; i++)
            {
                if (Content[i] != fs.Content[i])
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
