/*
 * Parses the text output of an ACL listing, held as one string, and checks it in NUnit tests.
 * Parse skips blank lines and ACL: lines, takes fixed-width column bounds from the header line
 * containing User and Permission, and slices each following row into an AclLine.
 * CheckPermissionExists searches those rows and fails the test when none matches. GetAclId instead
 * scans for the first ACL: line and reads the number after that prefix.
 */
using System;
using System.IO;
using System.Collections;

using NUnit.Framework;

namespace Codice.Test
{
    public class ShowAclParser
    {
        /// <summary>
        /// Only stores the text; each call parses it again.
        /// </summary>
        public ShowAclParser(string cmdRes)
        {
            mCmdRes = cmdRes;
        }

        /// <summary>
        /// Passes only when a single row matches all four values, using ordinal case-sensitive
        /// string equality; the Inherited column is not compared.
        /// </summary>
        public void CheckPermissionExists(
            string currentUser,
            bool expectedGranted,
            bool expectedDenied,
            string permission)
        {
            AclLine[] aclLines = Parse();

            foreach (AclLine curAcl in aclLines)
            {
                if (curAcl.User.Equals(currentUser) &&
                    curAcl.Allowed == expectedGranted &&
                    curAcl.Denied == expectedDenied &&
                    curAcl.Permission.Equals(permission))
                    return;
            }

            Assert.Fail(string.Format(
                "Expected permission not found. User:{0}, Permission: {1}",
                currentUser, permission));
        }

        /// <summary>
        /// Returns -1 when no line contains ACL:.
        /// </summary>
        public long GetAclId()
        {
            StringReader parser = new StringReader(mCmdRes);

            string rawLine = null;
            while ((rawLine = parser.ReadLine()) != null)
            {
                if (!IsAclIdLine(rawLine))
                    continue;

                return GetAclId(rawLine);
            }

            return -1;
        }

        /// <summary>
        /// The header must come before any data row, because a row read while tableColumns is null
        /// throws NullReferenceException. A later header line replaces the column bounds for the
        /// rows after it.
        /// </summary>
        AclLine[] Parse()
        {
            ArrayList resultAclLines = new ArrayList();

            StringReader parser = new StringReader(mCmdRes);
            AclTableColumnDescription[] tableColumns = null;

            string rawLine = null;
            while ((rawLine = parser.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(rawLine))
                    continue;

                if (IsAclIdLine(rawLine))
                    continue;

                if (IsTableHeaderLine(rawLine))
                {
                    tableColumns = GetTableColumns(rawLine);
                    continue;
                }

                // Each row must be at least as long as the header line, since the last column runs
                // to the header's end; a shorter row makes Substring throw.
                AclLine aclLine = new AclLine();

                aclLine.User = GetColumn(rawLine, tableColumns[0]);
                aclLine.Permission = GetColumn(rawLine, tableColumns[1]);

                // Any cell containing Yes counts as set, so Allowed and Denied are read
                // independently and can both be true.
                aclLine.Allowed = GetColumn(rawLine, tableColumns[2]).
                        IndexOf("Yes") != -1;

                aclLine.Denied = GetColumn(rawLine, tableColumns[3]).
                        IndexOf("Yes") != -1;

                aclLine.InheritSpec = GetColumn(rawLine, tableColumns[4]);

                resultAclLines.Add(aclLine);
            }

            return (AclLine[])resultAclLines.ToArray(typeof(AclLine));
        }

        static bool IsTableHeaderLine(string rawLine)
        {
            // Both words must appear somewhere in the line; their positions are not checked.
            return rawLine.IndexOf(HEADER_USER) != -1 &&
                rawLine.IndexOf(HEADER_PERMISSION) != -1;
        }

        static bool IsAclIdLine(string rawLine)
        {
            // Matches ACL: anywhere in the line, so Parse skips such a line even when it sits
            // inside the table.
            return rawLine.IndexOf(ACL_ID_HEADER) != -1;
        }

        /// <summary>
        /// Each column starts where its header word starts and ends where the next header word
        /// starts. For example, a header "User   Permission  Allowed ..." gives User the range 0 to
        /// 7, because Permission begins at index 7. The header words must appear in this order, or
        /// a length comes out negative and GetColumn throws.
        /// </summary>
        static AclTableColumnDescription[] GetTableColumns(
             string rawHeaderLine)
        {
            AclTableColumnDescription userColumn = new AclTableColumnDescription();
            userColumn.StartIndex = 0;
            userColumn.Length = rawHeaderLine.IndexOf(HEADER_PERMISSION);

            AclTableColumnDescription permissionColumn = new AclTableColumnDescription();
            permissionColumn.StartIndex = rawHeaderLine.IndexOf(HEADER_PERMISSION);
            permissionColumn.Length = rawHeaderLine.IndexOf(HEADER_ALLOWED) -
                permissionColumn.StartIndex;

            AclTableColumnDescription allowedColumn = new AclTableColumnDescription();
            allowedColumn.StartIndex = rawHeaderLine.IndexOf(HEADER_ALLOWED);
            allowedColumn.Length = rawHeaderLine.IndexOf(HEADER_DENIED) -
                allowedColumn.StartIndex;

            AclTableColumnDescription deniedColumn = new AclTableColumnDescription();
            deniedColumn.StartIndex = rawHeaderLine.IndexOf(HEADER_DENIED);
            deniedColumn.Length = rawHeaderLine.IndexOf(HEADER_INHERITED) -
                deniedColumn.StartIndex;

            AclTableColumnDescription inheritedColumn = new AclTableColumnDescription();
            inheritedColumn.StartIndex = rawHeaderLine.IndexOf(HEADER_INHERITED);
            inheritedColumn.Length = rawHeaderLine.Length -
                inheritedColumn.StartIndex;

            return new AclTableColumnDescription[] 
                {
                    userColumn,
                    permissionColumn,
                    allowedColumn,
                    deniedColumn,
                    inheritedColumn
                };
        }

        /// <summary>
        /// Trims the padding, so cell values carry no surrounding spaces.
        /// </summary>
        static string GetColumn(
            string rawLine,
            AclTableColumnDescription columnDescription)
        {
            return rawLine.Substring(
                columnDescription.StartIndex, columnDescription.Length).Trim();
        }

        /// <summary>
        /// Treats ACL: as the start of the line and parses the rest with long.Parse, so "ACL:42"
        /// gives 42; non-numeric text throws a FormatException.
        /// </summary>
        static long GetAclId(string rawLine)
        {
            return long.Parse(rawLine.Substring(ACL_ID_HEADER.Length));
        }

        const string HEADER_USER = "User";
        const string HEADER_PERMISSION = "Permission";
        const string HEADER_ALLOWED = "Allowed";
        const string HEADER_DENIED = "Denied";
        const string HEADER_INHERITED = "Inherited";

        const string ACL_ID_HEADER = "ACL:";

        string mCmdRes;
    }

    /// <summary>
    /// One parsed table row; Allowed and Denied are true when their cell contains Yes.
    /// </summary>
    class AclLine
    {
        internal string User;
        internal string Permission;
        internal bool Allowed;
        internal bool Denied;
        internal string InheritSpec;
    }

    /// <summary>
    /// Character range of one column, measured on the header line and applied to every row.
    /// </summary>
    class AclTableColumnDescription
    {
        internal int StartIndex;
        internal int Length;
    }
}
