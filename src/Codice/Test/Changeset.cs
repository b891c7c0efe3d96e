/*
 * Helpers for tests that ask the `cm` command-line client about changesets and pull numbers out of
 * its text output. Queries run through CmdRunner.ExecuteCommandWithStringResult in a given path.
 * Multi-line results are split with ResultParser.GetListResults and scanned from the last line
 * backwards, so the last matching line wins. The status, checkin and shelve parsers share
 * GetRepChangesetFromCheckinResult and return -1 when nothing matches. The find-based lookups
 * parse the trimmed output directly, so long.Parse or the Guid constructor throws on unexpected
 * text.
 */
using System;

using NUnit.Framework;

using PNUnit.Framework;

namespace Codice.Test
{
    public class Changeset
    {
        public static void CheckWorkingChangeset(long cset, string wkpath)
        {
            string cmdres = CmdRunner.ExecuteCommandWithStringResult("cm status --nochanges", wkpath);
            cmdres = cmdres.Trim();
            // The status output must begin with "cs:<id>@". For cset 12, "cs:12@..." passes, while
            // "cs:120@..." fails because the '@' must follow the digits at once.
            Assert.IsTrue(cmdres.StartsWith("cs:" + cset + "@"),"The working cset was not the expected");
        }

        public static long GetWorkingChangeset(string wkpath)
        {
            string result =
                CmdRunner.ExecuteCommandWithStringResult("cm status --nochanges", wkpath);
            result = result.Trim();

            // The trimmed status text is read like checkin output, taking the id after the "cs:"
            // prefix on the last line that has both the prefix and an '@'.
            return GetChangesetFromCheckinResult(result);
        }

        public static long GetChangesetFromMergeToResult(string cmdres)
        {
            string prefix = "Created changeset";
            System.Collections.IList res = ResultParser.GetListResults(cmdres);
            // Walks the lines from the end, so the last "Created changeset" line decides the
            // result.
            for (int i = res.Count - 1; i >= 0; --i)
            {
                string line = res[i] as string;
                int cspos = line.IndexOf(prefix);
                if (cspos < 0)
                    continue;

                // Skips the prefix and the one character after it, so "Created changeset 17"
                // yields "17". long.Parse throws if anything other than digits and surrounding
                // whitespace follows.
                string item = line.Substring(cspos + prefix.Length + 1);
                return long.Parse(item);
            }

            // -1 means no line contained the prefix, and that includes empty output.
            return -1;
        }

        /// <summary>
        /// Considers only lines that hold both an '@' and the prefix. When repName is empty or
        /// null, no repository filter is applied and the last such line wins.
        /// </summary>
        public static long GetRepChangesetFromCheckinResult(string cmdres, string prefix, string repName)
        {
            System.Collections.IList res = ResultParser.GetListResults(cmdres);
            for (int i = res.Count - 1; i >= 0; --i)
            {
                string line = res[i] as string;
                int at = line.IndexOf("@");
                if (at < 0)
                    continue;

                int csPos = line.IndexOf(prefix);
                if (csPos < 0)
                    continue;

                if (!String.IsNullOrEmpty(repName))
                {
                    // For "sh:" the repository segment follows the first '@'; for other prefixes
                    // it follows the second. For "cs:42@br:/main@rep:proj@srv", repStart lands on
                    // the '@' before "rep:" and repEnd on the next '@', giving "proj" once "rep:"
                    // is removed.
                    int repStart = prefix.Equals("sh:", StringComparison.OrdinalIgnoreCase)
                        ? at
                        : line.IndexOf("@", at + 1);

                    int repEnd = line.IndexOf("@", repStart + 1);

                    string repLine = line.Substring(repStart + 1, repEnd - repStart - 1);
                    repLine = repLine.Replace("rep:", "");

                    if (!repName.Equals(repLine))
                        continue;
                }

                // The id runs from three characters past the prefix position up to the first '@'.
                // For "cs:42@br:/main", csPos 0 and at 5 give Substring(3, 2) = "42".
                string item = line.Substring(csPos + 3, at - csPos - 3);

                return long.Parse(item);
            }

            return -1;
        }

        public static long GetChangesetFromCheckinResult(string cmdres)
        {
            return GetRepChangesetFromCheckinResult(cmdres, "cs:", null);
        }

        public static long GetShelveIdFromResult(string cmdres)
        {
            return GetRepChangesetFromCheckinResult(cmdres, "sh:", null);
        }

        public static Guid GetCsetGuid(long csetId, string repo, string wkpath)
        {
            string res = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm find changeset where changesetid={0} " +
                    "on repository '{1}' --format={{guid}} " +
                    "--nototal ", csetId, repo), wkpath);
            PNUnitServices.Get().WriteLine(res);
            return new Guid(res.Trim());
        }

        public static string GetComment(long csetId, string repo, string wkpath)
        {
            // The comment is wrapped in "##" markers so it can be cut out exactly, including any
            // whitespace around it.
            const string DELIMITER = "##";

            string res = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm find changeset where changesetid={0} " +
                    "on repository '{1}' --format={2}{{comment}}{2} " +
                    "--nototal ", csetId, repo, DELIMITER), wkpath);

            // For the output "##fix build##", pos is 2 and last is 11, which gives "fix build".
            // Taking the last marker keeps a comment that itself contains "##". Output with no
            // marker makes the length negative, and Substring then throws.
            int pos = res.IndexOf(DELIMITER) + DELIMITER.Length;
            int last = res.LastIndexOf(DELIMITER);

            return res.Substring(pos, last - pos);
        }

        public static long GetCset(Guid guid, string repo, string wkpath)
        {
            string res = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm find changeset where guid='{0}' " +
                    "on repository '{1}' --format={{changesetid}} " +
                    "--nototal ", guid, repo), wkpath);
            PNUnitServices.Get().WriteLine(res);
            return long.Parse(res.Trim());
        }

        public static long GetParent(long csetId, string repo, string server, string wkpath)
        {
            // -wks names the server to query. The trimmed output must be only the parent id, or
            // long.Parse throws.
            string res = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm find changeset where changesetid={0} " +
                    "on repository '{1}' " +
                    "--format=\"{{parent}}\" " +
                    "--nototal -wks={2}",
                              csetId, repo, server), wkpath);

            return long.Parse(res.Trim());
        }

        public static long GetCsetHeadFromBranch(string repservername, string wkpath, string branch)
        {
            return GetCsetHeadFromBranch(repservername, wkpath, branch, null);
        }

        public static long GetCsetHeadFromBranch(string repservername, string wkpath, string branch, string repName)
        {
            // {0} is the server and {1} the branch. {2} is an optional " on repository
            // 'name@server'" clause, left empty when no repository name is given.
            string res = string.Format(
                "cm find branch where name='{1}' --format={{changeset}} --nototal {2} -wks={0}",
                repservername,
                branch,
                string.IsNullOrEmpty(repName) ? string.Empty : string.Format(" on repository '{0}@{1}'", repName, repservername));
            res = CmdRunner.ExecuteCommandWithStringResult(res, wkpath);

            System.Collections.IList repBranchesRes = ResultParser.GetListResults(res);
            // Exactly one result line is required; a find that returns none or several both fail
            // here.
            Assert.AreEqual(
                1, repBranchesRes.Count, string.Format("The {0} branch have more than one head", branch));
            return long.Parse(repBranchesRes[0] as string);
        }
    }
}
