using System;
using System.IO;

namespace Codice.Test {
    public class FileLock : IDisposable {
        readonly string mPath;
        FileStream fs = null;

        public FileLock(string path) {
            mPath = path;
        }

        /// <summary>
        /// Creates fileStream with ReadWrite and FileMode.Open params
        /// </summary>
        public void ExclusiveLock() {
            Lock(FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Creates fileStream with FileMode.Open
        /// </summary>        
        public void Lock(FileAccess access, FileShare share) {
            Lock(FileMode.Open, access, share);
        }

        /// <summary>
        /// Creates fileStream with specified mode
        /// </summary>
        public void Lock(FileMode mode, FileAccess access, FileShare share) {
            fs = new FileStream(mPath, mode, access, share);
        }

        public void Write(byte[] array) {
            fs.Write(array, 0, array.Length);
            fs.Flush();
        }

        /// <summary>
        /// Closes fileStream if created
        /// </summary>
        public void UnLock() {
            if (fs == null)
                return;
            fs.Close();
        }

        public void Dispose() {
            UnLock();
        }
    }
}
