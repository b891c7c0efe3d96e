/*
 * Compares two files either as text, read whole and compared as strings, or byte by byte in
 * 4096-byte chunks after a length check.
 */
using System;
using System.IO;
namespace Codice.Test
{
    public class FileComparator
    {
        private const int BYTES_TO_READ = 4096;

        /// <summary>
        /// Any failure, such as a missing or unreadable file, yields false instead of an exception.
        /// </summary>
        public static bool AreEquals(string path1, string path2)
        {
            try
            {
                string src = ReadFile(path1);
                string trg = ReadFile(path2);

                return src == trg;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lengths must match first, and two empty files are equal without any read. Example:
        /// 10000-byte files are read in chunks of 4096, 4096 and 1808, returning false at the first
        /// differing byte. Unlike AreEquals, errors such as a missing file propagate.
        /// </summary>
        public static bool AreBinaryEquals(string path1, string path2)
        {
            long iSize = new System.IO.FileInfo(path1).Length;

            if (iSize != new System.IO.FileInfo(path2).Length)
                return false;

            Byte[] bytes1 = new Byte[BYTES_TO_READ];
            Byte[] bytes2 = new Byte[BYTES_TO_READ];

            using (System.IO.FileStream fs1 = System.IO.File.OpenRead(path1))
            {
                using (System.IO.FileStream fs2 = System.IO.File.OpenRead(path2))
                {
                    while (iSize > 0)
                    {
                        int iRead = bytes1.Length;
                        if (iRead > iSize)
                            iRead = (int)iSize;
                        iSize -= iRead;

                        fs1.Read(bytes1, 0, iRead);
                        fs2.Read(bytes2, 0, iRead);

                        for (int i = 0; i < iRead; i++)
                        {
                            if (bytes1[i] != bytes2[i])
                                return false;
                        }
                    }
                }
            }

            return true;
        }

        static string ReadFile(string path)
        {
            StreamReader fr = File.OpenText(path);

            try
            {
                return fr.ReadToEnd();
            }
            finally
            {
                fr.Close();
            }
        }
    }
}
