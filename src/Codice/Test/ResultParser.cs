/*
 * Test helpers that turn command-line output into line lists and assert on them with NUnit. Most
 * parsers start from GetListResults, which trims one trailing line break, normalizes line endings
 * and splits the text into lines. The other methods then match those lines by regex, token
 * position or equality. Some checks run commands themselves through CmdRunner. CheckDirContent
 * runs ls twice to build parallel type and name lists for CheckCommandLs, and CheckLsTree checks a
 * tree before and after clearing server caches. Failures are reported through Assert, so a failed
 * check ends the test instead of returning a value.
 */
using System;
using System.IO; 
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using NUnit.Framework;
using PNUnit.Framework; 

namespace Codice.Test 
{
	public class ResultParser 
	{
		/// <summary>
		/// Put in front of the numeric first token of a repository listing row to form the name
		/// returned by ObtainRepDbNameFromListReps.
		/// </summary>
		const string DB_REP_NAME_PREFIX = "rep_";
		/// <summary>
		/// CheckUpdateCannotBePerformedWithChanges searches for this exact text, and
		/// CheckWorkspaceUpToDate passes it as an assertion argument.
		/// </summary>
		public const string CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES = "There aren't new changesets on your current configuration you can switch to. You've pending changes on your workspace. If you are trying to get the latest changes, try to undo those changes instead of running the update.";
		public ResultParser()
		{
		}

		/// <summary>
		/// Splits command output into lines. One trailing line break (\r\n or \n) is dropped first,
		/// so the final newline does not add an empty last entry. Then \r\n and lone \r become \n
		/// and the text is split on \n. Example: "a\r\nb\r\n" gives ["a", "b"], while "a\n\n" gives
		/// ["a", ""]. Empty input returns an empty list. A lone "\n" is shorter than two
		/// characters, so it skips the trim and yields two empty strings. When bLowerCase is true,
		/// every line is lowercased in place.
		/// </summary>
		public static ArrayList GetListResults(string cmdresult, bool bLowerCase)
		{
			if (cmdresult == string.Empty)
				return new ArrayList();

			string lastChars;
			//remove the last empty line.
			if (cmdresult.Length >= 2) {
				lastChars = cmdresult.Substring(cmdresult.Length - 2);
				if (lastChars.Equals("\r\n"))
				{
					cmdresult = cmdresult.Substring(0, cmdresult.Length - 2);
				}
				else
				{
					lastChars = cmdresult.Substring(cmdresult.Length - 1);
					if (lastChars.Equals("\n"))
						cmdresult = cmdresult.Substring(0, cmdresult.Length - 1);
				}
			}

			// Replacing \r\n before lone \r turns each Windows line ending into a single \n, so no
			// empty lines appear between \r and \n.
			cmdresult = cmdresult.Replace("\r\n", "\n");
			cmdresult = cmdresult.Replace("\r", "\n");

			ArrayList lines = new ArrayList(cmdresult.Split('\n'));
			if (bLowerCase)
			{
				for (int i = 0; i < lines.Count; i++)
				{
					lines[i] = ((string)lines[i]).ToLower();
				}
			}

			return lines;
		}

		/// <summary>
		/// Typed copy of the case-kept split, for callers that need List&lt;string&gt;.
		/// </summary>
		public static List<string> GetListStringResults(string cmdresult)
		{
			List<string> res = new List<string>();

			foreach (string elem in GetListResults(cmdresult))
				res.Add(elem);

			return res;
		}

		public static ArrayList GetListResults(string cmdresult)
		{
			return GetListResults(cmdresult, false);
		}

		public static void CheckDirContent(
            string dir, string[] privs, string[] controlled,
            string wkservername, string wkpath)
		{
			CheckDirContent(
                dir, privs, controlled, null, wkservername, wkpath);
		}

		/// <summary>
		/// Runs ls twice on the same directory, once with format field 3 and once with field 5.
		/// Position i in both lists describes the same item. CheckCommandLs reads the first list as
		/// types and the second as names and relies on that alignment. The doubled braces emit
		/// literal {3} and {5} in the command.
		/// </summary>
		public static void CheckDirContent(
            string dir, string[] privs, string[] controlled,
            string[] controlledShortSpecs, string wkservername, string wkpath)
		{
			String cmdResult = CmdRunner.ExecuteCommandWithStringResult(
				string.Format("cm ls {0} --format={{3}} -wks={1}",
				dir, wkservername), wkpath);
			String[] arrayTypes = (String[])ResultParser.GetListResults(
				cmdResult).ToArray(typeof(string));


			cmdResult = CmdRunner.ExecuteCommandWithStringResult(
				string.Format("cm ls {0} --format={{5}} -wks={1}",
				dir, wkservername), wkpath);
			ArrayList arrayNames = ResultParser.GetListResults(cmdResult);

			ResultParser.CheckCommandLs(
				arrayTypes,
				arrayNames,
				privs, controlled, controlledShortSpecs);
		}

		public static void CheckCommandLs(
			string[] types, ArrayList names, string[] privs, string[] controlled)
		{
			CheckCommandLs(
				types, names, privs, controlled, null);
		}

		/// <summary>
		/// Each name in privs must appear in names with "Private" at the same index in types. Each
		/// controlled name must appear with any other type. When controlledShortSpecs is given, its
		/// entry at the same position must equal that type exactly. Lookups use IndexOf, so with
		/// duplicate names only the first occurrence is checked. Finally the ls entry count must
		/// equal privs plus controlled. For example, privs {"a"} and controlled {"b"} with three
		/// listed entries fail with 3 against 2, so unexpected extra items are caught.
		/// </summary>
		public static void CheckCommandLs(
			string[] types, ArrayList names, string[] privs,
			string[] controlled, string[] controlledShortSpecs)
		{
			int itemsCount = 0;

			if (privs != null) {
				foreach (string priv in privs) {
					if (names.IndexOf(priv) != -1)
					{
						if (!types[names.IndexOf(priv)].Equals("Private"))
							Assert.Fail("The element {0} should be returned as private by the command ls", priv); 
					}
					else
						Assert.Fail("The private element {0} hasn't been returned by the command ls", priv); 				
				}
				itemsCount += privs.Length;
			}

			if (controlled != null) {

				if (controlledShortSpecs != null) {
					// Specs are paired with controlled items by position, so both arrays need the
					// same length.
					Assert.IsTrue(controlledShortSpecs.Length == controlled.Length,
						"There are a different number of spec for " +
						"controlled items than controlled items, check test code");
				}

				for(int i = 0; i < controlled.Length; i++)
				{
					int index = names.IndexOf(controlled[i]);
					if (index != -1) {
						if (types[index].Equals("Private"))
							Assert.Fail("The element {0} shouldn't be returned as private by the command ls", controlled[i]);
						if (controlledShortSpecs != null
							&& !controlledShortSpecs[i].Equals(types[index]))
							Assert.Fail("The element {0} has the revision {1} loaded," +
								" but the expected loaded revision is {2}",
								controlled[i], types[index], controlledShortSpecs[i]);
					}
					else
						Assert.Fail("The element {0} hasn't been returned by the command ls", controlled[i]); 				
				}
				
				itemsCount += controlled.Length;
			}

			if (types.Length != itemsCount)
				Assert.Fail("The ls commnad has returned {0} elements and must be {1} elements",
					types.Length, itemsCount); 
		}

		/// <summary>
		/// Passes when the message appears anywhere in the check-in output.
		/// </summary>
		public static void MergeNeededForCheckIn(string cmdres)
		{
			Assert.IsTrue((cmdres.IndexOf("A merge is needed from changeset") >= 0));
		}

		/// <summary>
		/// Each path is relative to wkpath and may name a file or a directory. The first missing
		/// one fails the test.
		/// </summary>
		public static void CheckExists(string[] paths, string wkpath)
		{
			foreach (string path in paths) {
                string completePath = Path.Combine(wkpath, path);
				Assert.IsTrue(File.Exists(completePath) == true 
					|| Directory.Exists(Path.Combine(wkpath, path)),
                    "The file/directory {0} should exist", completePath);
			}
		}

		public static void CheckNotExists(string[] paths, string wkpath)
		{
			foreach (string path in paths) {
				Assert.IsTrue(File.Exists(Path.Combine(wkpath, path)) == false
					&& Directory.Exists(Path.Combine(wkpath, path)) == false,
					"The file/directory {0} should not exist", path);
			}
		}

        public static void CheckLsTreeFromChangeset(string repservername,
            string wkpath, long cs, string cmPathToCheck)
        {
            CheckLsTree(repservername, wkpath, cs.ToString(), cmPathToCheck);
        }

        /// <summary>
        /// Loads and checks the tree for spec twice, clearing caches in between. The same expected
        /// content must therefore hold both before and after the server state is reset.
        /// CheckLsTreeFromChangeset reaches this with a changeset number turned into a string.
        /// </summary>
        public static void CheckLsTree(string repservername,
            string wkpath, string spec, string cmPathToCheck)
        {
            LsTreeChecker lsTreeChecker = new LsTreeChecker(
                repservername, wkpath, cmPathToCheck);

            lsTreeChecker.Load(spec);
            lsTreeChecker.CheckContent();

            ClearAllCaches(repservername, repservername, wkpath);

            lsTreeChecker.Load(spec);
            lsTreeChecker.CheckContent();
        }

        /// <summary>
        /// For a backend that TestHelper reports as Jet, the server is restarted and nothing else
        /// happens. Otherwise an update query runs as administrator. Its 'where 1=0' matches no
        /// row, so only issuing the query matters. The previous user returned by
        /// SetCurrentUserAsAdministrator is restored in finally, so a failing query does not leave
        /// later commands running as administrator.
        /// </summary>
        private static void ClearAllCaches(
            string repservername, string wkservername, string wkpath)
        {
            if (TestHelper.IsJetBackend(repservername))
            {
                TestHelper.RestartServerNoCleanClient();
                return;
            }

            string oldUser = User.SetCurrentUserAsAdministrator(
                repservername, wkservername, wkpath);

            try
            {
                // 'where 1=0' to avoid actually updating any results.
                CmdRunner.ExecuteCommand(string.Format(
                    "cm q \"execquery update review " +
                    "set stitle='' where 1=0\" -wks={0}", repservername), wkpath);
            }
            finally
            {
                User.SetAdministrator(oldUser, wkservername,
                    repservername, wkpath);
            }
        }

		/// <summary>
		/// Collects the paths of downloaded files and created directories from update output. A
		/// leading up-to-date line is removed first. Each line is tried against the download
		/// pattern, then the directory pattern, and lines matching neither are ignored. Example:
		/// "Downloaded /src/a.c from x" yields /src/a.c. It passes through FSHelper.FormatPath, the
		/// same formatting CheckExpectedUpdates applies to expected paths. Because (.+) is greedy,
		/// a path that itself contains " from " is cut at the last occurrence.
		/// </summary>
		public static ArrayList GetPathsFromUpdateResult(string cmdres)
		{
			ArrayList lines = GetListResults(cmdres);

            RemoveUptoDateLineFromResult(lines);

			ArrayList updates = new ArrayList ();

			string regexDwnStr = "Downloaded (.+) from ";
			string regexCrtStr = "Created directory (.+)";

			Regex regexDwn = new Regex(regexDwnStr, RegexOptions.IgnoreCase);
			Regex regexCrt = new Regex(regexCrtStr, RegexOptions.IgnoreCase);
			
			Match match = null;
			foreach (string line in lines)
			{
				match = regexDwn.Match(line);
				if (match.Success)
				{
					updates.Add(FSHelper.FormatPath(
						match.Groups[1].ToString()));
				}
				else
				{
					match = regexCrt.Match(line);
					if (match.Success)
					{
						updates.Add(FSHelper.FormatPath(
							match.Groups[1].ToString()));
					}
				}
				
			}

			return updates;
		}

        /// <summary>
        /// Only the first line is inspected, so an up-to-date message later in the output is kept.
        /// Null or empty lists are left untouched.
        /// </summary>
        private static void RemoveUptoDateLineFromResult(ArrayList lines)
        {
            if (lines == null || lines.Count == 0)
                return;

            string firstLine = lines[0] as string;

            if (!ContainsUpToDateMsg(firstLine))
                return;

            lines.RemoveAt(0);
        }

		/// <summary>
		/// Counts must match first, then every expected path must be present. "." stands for the
		/// workspace root. Other entries are joined to wkpath and formatted like the parsed paths,
		/// so the string comparison lines up.
		/// </summary>
		public static void CheckExpectedUpdates(string[] eupdates, 
			ArrayList updates, string wkpath)
		{
			Assert.AreEqual(updates.Count, eupdates.Length,
				string.Format("Detected {0} elements copied, when are expected {1} elements copied",
				updates.Count, eupdates.Length));

			string expected;

			foreach (string elem in eupdates)
			{
				if (elem.Equals("."))
					expected = FSHelper.FormatPath(wkpath);
				else
					expected = FSHelper.FormatPath(Path.Combine(wkpath, elem));

				Assert.IsTrue(updates.Contains(expected), 
						"The file/directory copy {0} was expected", expected);
			}
		}

		public static void CheckWorkspaceUpToDate(string cmdres)
		{
			Assert.True(
                ContainsUpToDateMsg(cmdres), 
                CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES, 
                "The workspace is not up-to-date");
		}

		public static void CheckSetSelectorCannotBePerformedWithChanges(
			string cmdres)
		{
			Assert.True((cmdres.IndexOf("Cannot perform the switch to " +
				"branch/label/changeset/shelve since there are pending changes") > -1),			
				"The update error message was not correct.");
		}

		public static void CheckUpdateCannotBePerformedWithChanges(
			string cmdres)
		{
			Assert.True((cmdres.IndexOf(
				CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES) > -1),
				"The update error message was not correct.");
		}

        /// <summary>
        /// Plain substring search. A null line throws.
        /// </summary>
        private static bool ContainsUpToDateMsg(string line)
        {
            return line.IndexOf("is up-to-date") > -1;
        }

		/// <summary>
		/// Keeps the text between a number and the last space before a trailing field that ends in
		/// a colon and digits. Example: "3 myrep srv:1" yields "myrep". The pattern is not anchored
		/// and (.+) is greedy, so names containing spaces are kept whole and lines without such a
		/// field are skipped. Results go through FSHelper.FormatPath.
		/// </summary>
		public static ArrayList GetElementsFromListRepositoriesResult(string cmdres)
		{
			ArrayList lines = GetListResults(cmdres);

			ArrayList elements = new ArrayList ();

			string regexDwnStr = @"[0-9]+ (.+) .+:[0-9]+";
			Regex regexLine = new Regex(regexDwnStr, RegexOptions.IgnoreCase);

			Match match = null;
			foreach (string line in lines)
			{
				match = regexLine.Match(line);
				if (match.Success)
				{
					elements.Add(FSHelper.FormatPath(
						match.Groups[1].ToString()));
				}
			}

			return elements;
		}

		public static void CheckExpectedRepositories(string[] eelements,
			ArrayList elements)
		{
			Assert.AreEqual(elements.Count , eelements.Length,
				string.Format("Detected {0} repositories, when are expected {1} repositories",
				elements.Count, eelements.Length));

			foreach (string elem in eelements)
			{
				Assert.IsTrue(elements.Contains(elem), 
					"The repository {0} was expected", elem);
			}
		}

		/// <summary>
		/// Finds the line whose second token equals repName and returns DB_REP_NAME_PREFIX plus its
		/// first token. With repName "myrep", the line "3 myrep srv:1" gives "rep_3". Tokens come
		/// from splitting on single spaces or tabs, so runs of separators create empty tokens and
		/// shift positions. Returns null when no line matches.
		/// </summary>
		public static string ObtainRepDbNameFromListReps(
            string repName, string cmdres)
		{
			ArrayList lines = GetListResults(cmdres);

			foreach (string line in lines)
			{
				String[] pars = line.Trim().Split(new char[]{' ', '\t'});
				if (pars[1].Equals(repName))
				{
					return DB_REP_NAME_PREFIX + pars[0];
				}
			}

			return null;
		}

		public static ArrayList GetElementsFromListWorkspacesResult(string cmdres)
		{
			ArrayList lines = GetListResults(cmdres);
			ArrayList elements = new ArrayList ();

			string regexDwnStr = @"(.+)\@.+";
			Regex regexLine = new Regex(regexDwnStr, RegexOptions.IgnoreCase);

			Match match = null;
			foreach (string line in lines)
			{
				match = regexLine.Match(line);
				if (match.Success)
				{
					elements.Add(FSHelper.FormatPath(
						match.Groups[1].ToString().Trim()));
				}
			}

			return elements;
		}

		/// <summary>
		/// Order does not matter. The count must match, then each expected item must be among
		/// elements.
		/// </summary>
		public static void CheckExpectedElements(string[] eelements, 
			ArrayList elements)
		{
			Assert.AreEqual(eelements.Length, elements.Count,
				string.Format(
                    "Detected {0} items, when expected number of elements are {1} ",
					elements.Count, eelements.Length));

			foreach (string elem in eelements)
			{
				Assert.IsTrue(elements.Contains(elem), 
					"The item {0} was expected", elem);
			}
		}

		/// <summary>
		/// Like CheckExpectedElements, but an expected entry only needs to be a prefix of some
		/// actual element. One element may satisfy several entries.
		/// </summary>
		public static void CheckExpectedElementsStartingWith(string[] eelements, 
			ArrayList elements)
		{
			Assert.AreEqual(eelements.Length, elements.Count,
				string.Format(
                    "Detected {0} items, when expected number of elements are {1} ",
					elements.Count, eelements.Length));

			foreach (string elem in eelements)
			{
				Assert.IsTrue(
                    ContainResultLineStartingWith(elem, elements), 
					"The item {0} was expected", elem);
			}
		}

		/// <summary>
		/// GetQueryResult lowercases the parsed lines, so each expected value is lowercased before
		/// lookup. On a count mismatch, both lists are written to the test log before the assertion
		/// fails, so the difference shows in the output.
		/// </summary>
		public static void CheckSimpleQueryResult(string cmdres, string[] expected)
		{
			int resultTotal;
			ArrayList lines = GetQueryResult(cmdres, out resultTotal);

			if (expected.Length != resultTotal)
			{
				PNUnitServices.Get().WriteLine("Expected");
				foreach (string str in expected)
				{
					PNUnitServices.Get().WriteLine(
                        String.Format("\tExpected [{0}]", str));
				}

				PNUnitServices.Get().WriteLine("Obtained");
				foreach (string str in lines)
				{
					PNUnitServices.Get().WriteLine(
                        String.Format("\tObtained [{0}]", str));
				}
			}

			Assert.AreEqual(expected.Length, resultTotal,
				"The number of results was not expected");

			foreach (string exp in expected)
			{
				Assert.IsTrue(lines.Contains(exp.ToLower()),
					"The result {0} was expected", exp);
			}
		}

		public static void CheckSortedResult(string cmdres, string[] expected)
		{
			ArrayList result = GetListResults(cmdres);
            CheckExpectedElementsSorted(result, expected);
		}

		/// <summary>
		/// Strict positional comparison: the counts must match and the entries must be equal at
		/// every index, unlike the Contains-based checks.
		/// </summary>
		public static void CheckExpectedElementsSorted(
            IList result, params string[] expected)
		{
            Assert.AreEqual(expected.Length, result.Count,
                String.Format("Detected {0} items, when expected number of elements are {1} ",
                result.Count, expected.Length));

            for (int i = 0; i < expected.Length; i++)
            {
                string expectedLine = expected[i];
                object actualLine = result[i];

                Assert.AreEqual(expectedLine, actualLine,
                    "Result differs at index {0}. Expected:[{1}] but was: [{2}]",
                    i, expected[i], result[i]);
            }
		}

		/// <summary>
		/// Order is ignored. Counts must match and each expected line must occur in the case-kept
		/// output.
		/// </summary>
		public static void CheckResult(string cmdres, string[] expected)
		{
			ArrayList result = GetListResults(cmdres, false);
			Assert.AreEqual(expected.Length, result.Count,
				"The number of result was not expected");
			for(int i=0; i < expected.Length; i++)
			{
				Assert.Contains(expected[i], result);
			}
		}

		public static void CheckSimpleQueryResult(string cmdres, int total)
		{
			int resultTotal;
			GetQueryResult(cmdres, out resultTotal);
			Assert.AreEqual(total, resultTotal,
				"The number of result was not expected");
		}

		public static void CheckLabelOnRevision(string itemName, int numrevision,
			string labelname, string branchname, 
			string wkservername, string wkpath)
		{
            Assert.Ignore("This check has been disabled since, we don't know if the revision hist will show the labels anymore.");

			string wkRelativePath = Path.Combine(wkpath, itemName);
			string cmdRes = CmdRunner.ExecuteCommandWithStringResult(
				"cm hist " + wkRelativePath + 
				" --format={2}#{1}:{3} -wks=" + wkservername,
				wkpath);

			string expected = branchname + "#" + numrevision.ToString() + ":" + labelname;
			bool contains = cmdRes.IndexOf(expected) > -1;
			Assert.IsTrue(contains, "Label {0} is not correctly applied to revision {1} on item {2}",
				labelname, numrevision.ToString(), itemName);	
		}

		/// <summary>
		/// Lowercases the output, takes the last line as the total, and removes the last two lines,
		/// leaving the result rows. The total line has its first six characters skipped, and the
		/// rest must parse as an integer. Output with fewer than two lines makes RemoveRange throw.
		/// </summary>
		static ArrayList GetQueryResult(string cmdres, out int total)
		{
			ArrayList lines = GetListResults(cmdres, true);
			string totalStr = (string)lines[lines.Count - 1];
			lines.RemoveRange(lines.Count - 2, 2);
			total = int.Parse(totalStr.Substring(6));
			return lines;
		}

		/// <summary>
		/// Parses each line as an integer after TestHelper.CleanString, keeps the first occurrence
		/// of each value and sorts ascending. Lines "3", "1", "3" give [1, 3]. A line that does not
		/// parse makes int.Parse throw.
		/// </summary>
		public static IList GetSortedNumbersFromQueryResult(string cmdres)
		{
			ArrayList result = new ArrayList();

			int num;
			foreach(string numStr in GetListResults(cmdres))
			{
				num = int.Parse(TestHelper.CleanString(numStr));

				if (!result.Contains(num))
					result.Add(num);
			}

			result.Sort();

			return result;
		}

		/// <summary>
		/// Line endings are normalized first because the headers are matched with a trailing \n.
		/// Every occurrence of each header is removed, leaving the rest of the output with \n
		/// endings.
		/// </summary>
		public static string GetCleanSwithToResult(string cmdRes)
		{
			cmdRes = cmdRes.Replace("\r\n","\n");
			cmdRes = cmdRes.Replace("\r","\n");

			string[] stepsHeader = new string[]
											{
												"Performing switch operation...\n",
												"Searching for changed items in the workspace...\n",
												"Setting the new selector...\n",
												"Plastic is updating your workspace. Wait a moment, please...\n"
											};

			foreach(string step in stepsHeader)
				cmdRes = cmdRes.Replace(step, string.Empty);
			
			return cmdRes;
		}

		/// <summary>
		/// Exact string equality, line endings included.
		/// </summary>
		public static void CheckContent(string filepath, string expectedContent)
		{
			string content = FSHelper.ReadFile(filepath);
			Assert.IsTrue(content == expectedContent,
				"The file {0} should have this content \n{1}\n" +
				"But the following was found\n{2}\n",
				filepath, expectedContent, content);		
		}

		// Checks that the specified file has all expected lines, and no more
		// lines than expected.
		public static void CheckFileLines(string filePath, params string[] expectedLines)
		{
			string[] lines = File.ReadAllLines(filePath);
			Assert.AreEqual(expectedLines.Length, lines.Length,
				"Unexpected number of lines for {0}", filePath);

			for (int i = 0; i < expectedLines.Length; ++i)
			{
				string expectedLine = expectedLines[i];
				string actualLine = lines[i];
				Assert.AreEqual(expectedLine, actualLine,
					"Unexpected line {0} for {1}", i, filePath);
			}
		}

		/// <summary>
		/// Pending merge links are detected only by the presence of the merges file in the
		/// workspace's metadata directory. Its content is not read.
		/// </summary>
		public static bool HasPendingMergeLinks(string wkPath)
		{
			string mergesFile = Path.Combine(Path.Combine(wkPath,
				".plastic"), "plastic.merges");

			return File.Exists(mergesFile);
		}

		/// <summary>
		/// The default repository row is excluded before counting, so expectedRepositories must not
		/// list it.
		/// </summary>
		public static void AssertLsRepResult(string cmdRes, params string[] expectedRepositories)
		{
			ArrayList rows = GetListResults(cmdRes);

			List<string> repositoryNames = GetRepositorynamesWithoutDefault(rows);
			Assert.AreEqual(expectedRepositories.Length, repositoryNames.Count,
				"Wrong repositories count.");
			foreach (string expectedRepository in expectedRepositories)
			{
				Assert.Contains(expectedRepository, repositoryNames);
			}
		}

		// Checks that there is a line in the output with exactly the specified text.
		public static void CheckCommandResultContainsMessage(string expectedText, string cmdres)
		{
			// we should be careful about line feeds and change it if we update the way we
			// get the output of a command in CmdRunner class.
			foreach (string lineMatch in GetListResults(cmdres))
			{
				if (lineMatch == expectedText)
					return;
			}

			Assert.Fail("Expected message '{0}' not found.\n Result: {1}", expectedText, cmdres);
		}

		// Checks that every expected message is a line of the output.
		public static void CheckCommandResultContainsMessages(string cmdres, params string[] expectedMessages)
		{
			IList lines = GetListResults(cmdres);

			foreach (string expectedMessage in expectedMessages)
			{
				Assert.Contains(expectedMessage, lines,
					"The message {0} is not returned on {1}", expectedMessage, cmdres);
			}
		}

		// Checks that the output of the command has at least the
		// lines specified at the start, and if lines start to appear
		// that don't exist in the specified lines, it fails.
		public static void CheckCommandResultStartsWithLines(string cmdres, params string[] expectedLines)
		{
			// we should be careful about line feeds and change it if we update the way we
			// get the output of a command in CmdRunner class.
			ArrayList actualLines = GetListResults(cmdres, false);

			// Extra trailing lines are accepted. Only the first expectedLines.Length lines are
			// compared, in order.
			Assert.GreaterOrEqual(actualLines.Count, expectedLines.Length, "Command output is too short");
			for(int i=0; i < expectedLines.Length; i++)
			{
				Assert.AreEqual(expectedLines[i], actualLines[i], 
					"Result differs at index {0}. Expected:[{1}] but was: [{2}]",
					i, expectedLines[i], actualLines[i]);
			}
		}
		/// <summary>
		/// Compares raw output, so expectedText must use the same line endings the command
		/// returned.
		/// </summary>
		public static void CheckCommandResultStartsWith(string expectedText, string cmdres)
		{
			Assert.IsTrue(cmdres.StartsWith(expectedText), 
				string.Format("Expected message not found.\n Expected: {0}\n But was: {1}",
				expectedText, cmdres));
		}

		/// <summary>
		/// Takes the second space-separated token of each row as the repository name. Splitting on
		/// a single ' ' means tabs or repeated spaces shift the tokens. A row with one token makes
		/// pars[1] throw.
		/// </summary>
		static List<string> GetRepositorynamesWithoutDefault(ArrayList resultLines)
		{
			List<string> repositoryNames = new List<string>();
			foreach (string line in resultLines)
			{
				String[] pars = line.Trim().Split(' ');
				string repositoryName = pars[1];
				if (repositoryName == "default")
				{
					// do not check the name of the local-filesystem "default" repository
					continue;
				}

				repositoryNames.Add(repositoryName);
			}
			return repositoryNames;
		}

		static bool ContainResultLineStartingWith(
			string expectedElement, ArrayList elements)
		{
			foreach(string elem in elements)
			{
				if (elem.StartsWith(expectedElement))
					return true;
			}
			return false;
		}
	}
}
