/*
 * Compares two folder trees by relative path and reports each difference as a
 * FolderComparationResult. Both trees are listed recursively, skipping names that match the
 * exception lists, and then sorted. Each source entry is looked up in the destination list;
 * matched pairs are compared as files or Unix symlinks and removed from that list. The second pass
 * therefore sees only destination-only entries, optionally limited by a filter of absolute paths.
 * Counts and sizes from the last run are kept.
 */
using System;
using System.IO;
using System.Collections;
using Mono.Unix;
using log4net;

namespace Codice.Test
{
    public class FolderComparator
    {
        /// <summary>
        /// A non-empty list reports a destination-only entry only when its path joined to the
        /// source root is listed. An empty list reports all such entries, and null uses the
        /// unfiltered check.
        /// </summary>
        public IList FilteredPaths
        {
            get { return mFilterPathsToCompare; }
            set { mFilterPathsToCompare = value; }
        }

        public FolderComparator(
            string srcPath, string dstPath,
            string[] exceptionsEquals,
            string[] exceptionsContains)
        {
            mExceptionsEquals = exceptionsEquals;
            mExceptionsContains = exceptionsContains;
            mSrcPath = srcPath;
            mDstPath = dstPath;
            mbIsWindows = PlatformIdentifier.IsWindows();
        }

        /// <summary>
        /// Returns false on Windows and whenever Mono.Unix cannot read the entry, so only an
        /// existing link counts.
        /// </summary>
        public bool IsUnixSymlink(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return false;
            try
            {
                UnixFileSystemInfo unixFileInfo = UnixFileSystemInfo.GetFileSystemEntry(path);
                return unixFileInfo.IsSymbolicLink;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sorting only fixes the order of reported differences, because lookups are linear
        /// Contains calls. Both trees are listed afresh on each call.
        /// </summary>
        public IList Compare()
        {
            ArrayList srcEntries = GetFileEntries(mSrcPath);
            ArrayList dstEntries = GetFileEntries(mDstPath);

            dstEntries.Sort();
            srcEntries.Sort();

            return CompareEntries(srcEntries, dstEntries);
        }
        
        public void SetLogger(ILog logger)
        {
            this.logger = logger;
        }

        ArrayList CompareEntries(IList srcEntries, IList dstEntries)
        {
            ArrayList diffs = new ArrayList();
            mItemsSize = 0;
            mItemsNumber = srcEntries.Count;

            foreach (string entry in srcEntries)
            {
                CheckDifferences(entry, dstEntries, diffs,
                    EnumComparationDifferenceType.OnlyOnSource);
            }

            // Matches were removed from dstEntries in the first loop, so each entry left here
            // exists only on the destination.
            foreach (string entry in dstEntries)
            {
                if (mFilterPathsToCompare != null)
                {
                    if (mFilterPathsToCompare.Count > 0 &&
                        !FilterContainsEntry(mSrcPath, entry))
                    {
                        continue;
                    }
                    CreateDifferencesForFile(
                        entry, string.Empty, EnumComparationDifferenceType.OnlyOnDestination, diffs);
                }
                else
                {
                    CheckDifferences(entry, srcEntries, diffs,
                        EnumComparationDifferenceType.OnlyOnDestination);
                }
            }

            return diffs;
        }

        /// <summary>
        /// A match is compared and then removed from targetEntries so the other pass does not
        /// report it again. The list edited is never the one being iterated. An unmatched entry
        /// becomes a difference in the given direction with an empty message.
        /// </summary>
        void CheckDifferences(
            string entry, IList targetEntries, ArrayList diffs,
            EnumComparationDifferenceType direction)
        {

            if (targetEntries.Contains(entry))
            {
                CompareFiles(entry, diffs);

                targetEntries.Remove(entry);
            }
            else
            {
                CreateDifferencesForFile(entry, string.Empty, direction, diffs);
            }
        }

        string EscapeEntry(string entry)
        {
            if (entry == null)
                return null;
            return entry;
        }

        /// <summary>
        /// Example on Windows: root "C:\s" and entry "a/b.txt" join to "C:\s\a/b.txt", which
        /// becomes "C:\s\a\b.txt". The match is exact and case-sensitive, and entries are
        /// lowercased on Windows, so filter paths must use that same form.
        /// </summary>
        bool FilterContainsEntry(string wkPath, string entry)
        {
            string absolutePath = Path.Combine(wkPath, entry);
            if (PlatformIdentifier.IsWindows())
                absolutePath = absolutePath.Replace("/", "\\");

            if (mFilterPathsToCompare.Contains(absolutePath))
                return true;
            return false;
        }

        /// <summary>
        /// Returns only file paths relative to the root; folders are descended into but never
        /// listed, so an empty folder leaves no entry.
        /// </summary>
        public ArrayList GetFileEntries(string path)
        {
            ArrayList entries = new ArrayList();

            DoGetFileEntries(path, string.Empty, entries);

            return entries;
        }

        void DoGetFileEntries(
            string absoluterootpath, string relativepath, ArrayList entries)
        {
            string absolutepath = Path.Combine(absoluterootpath, relativepath);

            IList children = FSHelper.GetFileSystemEntries(absolutepath, "*");

            foreach (string childpath in children)
            {
                string name = Path.GetFileName(childpath);
                string newrelativepath = Path.Combine(relativepath, name);
                // On Windows, "Dir\A.txt" on one side and "dir\a.txt" on the other count as the
                // same entry.
                if (mbIsWindows)
                    newrelativepath = newrelativepath.ToLower();

                // Exceptions match the bare name, so an excluded folder name drops its whole
                // subtree.
                if (IsIgnoredEntry(name))
                    continue;

                if (Directory.Exists(childpath))
                {
                    DoGetFileEntries(
                        absoluterootpath, newrelativepath, entries);
                    continue;
                }
                string escapedChildPath = EscapeEntry(childpath);
                if (escapedChildPath != childpath)
                {
                    if (File.Exists(escapedChildPath))
                    {
                        File.Delete(escapedChildPath);
                    }
                    File.Move(childpath, escapedChildPath);
                    newrelativepath = EscapeEntry(newrelativepath);
                }
                entries.Add(newrelativepath);
            }
        }

        /// <summary>
        /// Symlinks are checked before lengths are read, so a link is judged by its target path,
        /// not by the file it points to. The message shows both lengths even when only the content
        /// differs.
        /// </summary>
        void CompareFiles(string itemName, IList diffs)
        {
            string srcItemPath = Path.Combine(mSrcPath, itemName);
            string dstItemPath = Path.Combine(mDstPath, itemName);

            FileInfo srcFileInfo = new FileInfo(srcItemPath);
            FileInfo dstFileInfo = new FileInfo(dstItemPath);

            if (IsUnixSymlink(srcItemPath) || IsUnixSymlink(dstItemPath))
            {
                CompareSymlinks(itemName, diffs);
                return;
            }

            long srcFileLength = srcFileInfo.Length;
            long dstFileLength = dstFileInfo.Length;
            mItemsSize += srcFileLength;

            if (FileComparator.AreBinaryEquals(srcItemPath, dstItemPath))
                return;

            CreateDifferencesForFile(
                    itemName,
                    string.Format("The files has different size (or content): {0} vs. {1}",
                    srcFileLength, dstFileLength),
                    EnumComparationDifferenceType.Differents,
                    diffs);
        }

        /// <summary>
        /// Reached when either side is a link. A link against a plain file is a difference, and two
        /// links match only if their stored target strings are identical, so "a/x" and "./a/x"
        /// differ.
        /// </summary>
        void CompareSymlinks(string itemName, IList diffs)
        {
            string srcSymlinkPath = Path.Combine(mSrcPath, itemName);
            string dstSymlinkPath = Path.Combine(mDstPath, itemName);
            if (IsUnixSymlink(srcSymlinkPath) != IsUnixSymlink(dstSymlinkPath))
            {
                CreateDifferencesForFile(
                        itemName,
                        String.Format("One file is a symlink and the other is not: {0} vs. {1}",
                        srcSymlinkPath, dstSymlinkPath),
                        EnumComparationDifferenceType.Differents,
                        diffs);
                return;
            }
            UnixSymbolicLinkInfo srcSymbolicLinkInfo = new UnixSymbolicLinkInfo(srcSymlinkPath);
            UnixSymbolicLinkInfo dstSymbolicLinkInfo = new UnixSymbolicLinkInfo(dstSymlinkPath);
            if (srcSymbolicLinkInfo.ContentsPath == dstSymbolicLinkInfo.ContentsPath)
                return;

            CreateDifferencesForFile(
                    itemName,
                    String.Format("Symbolic links are not targetting the same file: {0} vs. {1}",
                    srcSymlinkPath, dstSymlinkPath),
                    EnumComparationDifferenceType.Differents,
                    diffs);
        }

        void CreateDifferencesForFile(string item, string msg,
            EnumComparationDifferenceType type, IList diffs)
        {
            diffs.Add(new FolderComparationResult(item, msg, type));
        }

        /// <summary>
        /// Both arrays are walked with foreach, so neither may be null. The first needs an exact
        /// name match; the second matches any occurrence inside the name, e.g. ".bak" excludes
        /// "a.bak.txt".
        /// </summary>
        bool IsIgnoredEntry(string name)
        {
            foreach (string exception in mExceptionsEquals)
                if (exception.Equals(name))
                    return true;

            foreach (string exception in mExceptionsContains)
                if (name.IndexOf(exception) != -1)
                    return true;
            return false;
        }

        /// <summary>
        /// Does nothing until SetLogger supplies a logger.
        /// </summary>
        void LogInfo(string info)
        {
            if (logger == null)
                return;
            logger.Info(info);
        }

        void LogError(string info)
        {
            if (logger == null)
                return;
            logger.Error(info);
        }

        public long ItemsSize
        {
            get { return mItemsSize; }
        }

        public long ItemsNumber
        {
            get { return mItemsNumber; }
        }

        private ILog logger = null;
        string[] mExceptionsEquals;
        string[] mExceptionsContains;
        IList mFilterPathsToCompare;
        string mSrcPath;
        string mDstPath;
        bool mbIsWindows;
        /// <summary>
        /// Sum of source lengths of matched non-symlink files from the last Compare; ItemsNumber
        /// counts every source entry, matched or not.
        /// </summary>
        long mItemsSize;
        long mItemsNumber;
    }
}
