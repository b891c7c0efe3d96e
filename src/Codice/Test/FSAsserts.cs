/*
 * NUnit assertions on whether a path exists, each failing with a message naming the path. Files
 * and directories are checked apart: a directory at the path neither satisfies CheckFileExists nor
 * fails CheckFileDeleted.
 */
using System.IO;

using NUnit.Framework;

namespace Codice.Test
{
    public class FSAsserts
    {
        public static void CheckFileExists(string path)
        {
            Assert.True(File.Exists(path), "Missing file: {0}", path);
        }

        public static void CheckDirectoryExists(string path)
        {
            Assert.True(Directory.Exists(path), "Missing directory: {0}", path);
        }

        public static void CheckFileDeleted(string path)
        {
            Assert.False(File.Exists(path), "Unexpected file: {0}", path);
        }

        public static void CheckDirectoryDeleted(string path)
        {
            Assert.False(Directory.Exists(path), "Unexpected directory: {0}", path);
        }
    }
}
