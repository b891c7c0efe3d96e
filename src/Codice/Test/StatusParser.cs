/*
 * Runs cm status for a workspace in machine-readable form and checks its output against expected
 * changes in NUnit tests. ExecuteStatusWithStringResult builds the command with # as the field
 * separator and turns the output into a list of strings through ResultParser.GetListResults.
 * GetChange turns each string into a Change, and CheckSameChanges matches those to the expected
 * changes by path. Change holds the type, similarity, source path and path of one entry, and its
 * ToString formats it for failure messages.
 */
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using NUnit.Framework;

namespace Codice.Test
{
    public class StatusParser
    {
        /// <summary>
        /// Checks only how many entries were returned, not what they are.
        /// </summary>
        public static void CheckWorkspaceStatus(string wkservername, string wkpath, string statusOption, int expectedResult)
        {
            ArrayList systemResults = ExecuteStatusWithStringResult(wkservername, wkpath, statusOption);
            Assert.AreEqual(expectedResult, systemResults.Count);
        }

        /// <summary>
        /// Relative paths are joined to wkpath with Path.Combine and become Changes with only Path
        /// set, so only each entry's path is checked. A null array means no changes are expected.
        /// </summary>
        public static void CheckWorkspaceStatus(string wkservername, string wkpath, string statusOption, params string[] expectedRelativeWkPaths)
        {
            List<Change> expectedChanges = new List<Change>();

            if (expectedRelativeWkPaths != null)
                foreach (string expectedRelativeWkPath in expectedRelativeWkPaths)
                    expectedChanges.Add(new Change(Path.Combine(wkpath, expectedRelativeWkPath)));

            CheckWorkspaceStatus(wkservername, wkpath, statusOption, expectedChanges.ToArray());
        }

        public static void CheckWorkspaceStatus(string wkServerName, string wkPath, string statusOption, params Change[] expectedChanges)
        {
            ArrayList results = ExecuteStatusWithStringResult(wkServerName, wkPath, statusOption);
            CheckChanges(expectedChanges, results);
        }

        /// <summary>
        /// Matching is by Path, so order does not matter. A duplicate path in actualChanges makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        public static void CheckSameChanges(Change[] expectedChanges, Change[] actualChanges)
        {
             Assert.AreEqual(expectedChanges.Length, actualChanges.Length,
                "Wrong number of detected changes.");

             Dictionary<string, Change> cache = 
                 new Dictionary<string,Change>(expectedChanges.Length);

             foreach (Change change in actualChanges)
                 cache.Add(change.Path, change);

             foreach (Change expectedChange in expectedChanges)
             {
                 Change curChange;

                 // Assert.Fail throws, so CheckChange is never reached for a missing entry.
                 if (!cache.TryGetValue(expectedChange.Path, out curChange))
                     Assert.Fail("The expected change {0} wasn't found", expectedChange);

                 CheckChange(expectedChange, curChange);
             }
        }

        static void CheckChanges(Change[] expectedChanges, ArrayList results)
        {
            Assert.AreEqual(expectedChanges.Length, results.Count,
                "Wrong number of detected changes.");

            Change[] returnedChanges = new Change[results.Count];

            for (int i = 0; i < results.Count; i++)
                returnedChanges[i] = GetChange((string)results[i]);
            
            CheckSameChanges(expectedChanges, returnedChanges);
        }

        /// <summary>
        /// Fields are split on #, the separator passed to cm. For example, "LC#/wk/a.txt" gives
        /// type LC and path /wk/a.txt, while a move line supplies type, similarity, source and
        /// destination. An empty line yields null.
        /// </summary>
        static Change GetChange(string result)
        {
            if (string.IsNullOrEmpty(result))
                return null;

            string[] fields = result.Split('#');

            if (!IsMoveChange(fields))
                return new Change(fields[0], fields[1]);  //LC
            else
                return new Change(fields[0], fields[1], fields[2], fields[3]); //LM
        }

        static bool IsMoveChange(string[] fields)
        {
            // A type containing LM or MV anywhere, including inside a combined type joined with +,
            // takes the four-field form.
            return fields[0].IndexOf("LM") >= 0 || fields[0].IndexOf("MV") >= 0;
        }

        /// <summary>
        /// Only fields that are set on the expected change are compared, except Path, which is
        /// always checked; a null expected change requires a null actual one.
        /// </summary>
        static void CheckChange(Change expected, Change actual)
        {
            if (expected == null)
            {
                Assert.IsNull(actual,
                    "No change is expected but the following change has been found", actual);

                return;
            }

            if (!string.IsNullOrEmpty(expected.Type))
            {
                CheckChangeType(expected, actual);
            }

            if (!string.IsNullOrEmpty(expected.Similarity))
            {
                Assert.AreEqual(expected.Similarity, actual.Similarity,
                    "Wrong type. Expected change {0}. Returned change {1}", expected, actual);
            }

            if (!string.IsNullOrEmpty(expected.SrcPath))
            {
                Assert.AreEqual(expected.SrcPath, actual.SrcPath,
                    "Wrong src path. Expected change {0}. Returned change {1}", expected, actual);
            }

            Assert.AreEqual(expected.Path, actual.Path,
                "Wrong path. Expected change {0}. Returned change {1}", expected, actual);
        }

        static void CheckChangeType(Change expected, Change actual)
        {
            // Types are compared as sets of +-separated parts, so order does not matter and "A+B"
            // matches "B+A". A repeated part in the actual type makes Dictionary.Add throw.
            string[] expectedSplittedType = expected.Type.Split('+');
            string[] actualSplittedType = actual.Type.Split('+');

            Assert.AreEqual(expectedSplittedType.Length, actualSplittedType.Length,
               "Wrong type. Expected change {0}. Returned change {1}", expected, actual);

            Dictionary<string, object> cache = new Dictionary<string, object>();

            foreach (string type in actualSplittedType)
                cache.Add(type, null);

            foreach (string expectedType in expectedSplittedType)
            {
                Assert.IsTrue(cache.ContainsKey(expectedType),
                    "The change type {0} is not found. Expected change {1}. Returned change {2}",
                    expectedType, expected, actual);
            }
        }

        static ArrayList ExecuteStatusWithStringResult(string wkservername, string wkpath, string statusOption)
        {
            // statusOption is inserted as {1} ahead of -wks, and wkpath is passed to CmdRunner
            // along with the command.
            string systemResult = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm status --nostatus --noheaders --machinereadable --fieldseparator=# {1} -wks={0}", 
                wkservername, statusOption), wkpath);

            return ResultParser.GetListResults(systemResult);
        }
    }

    /// <summary>
    /// Any field may be null. Null or empty fields are skipped both when a Change is used as the
    /// expected value and in ToString.
    /// </summary>
    public class Change
    {
        public readonly string Type;
        public readonly string Similarity;
        public readonly string SrcPath;
        public readonly string Path;

        /// <summary>
        /// Path-only change; CheckChange then compares just the path.
        /// </summary>
        public Change(string path) : this(null, null, null, path)
        {
        }

        public Change(string type, string path) : this(type, null, null, path)
        {
        }

        /// <summary>
        /// Leaves Similarity null, so a move is compared without its similarity.
        /// </summary>
        public Change(string type, string srcpath, string path) : this(type, null, srcpath, path)
        {
        }

        public Change(string type, string similarity, string srcpath, string path)
        {
            Type = type;
            Similarity = similarity;
            SrcPath = srcpath;
            Path = path;
        }

        /// <summary>
        /// Each present field adds a trailing space, or " -&gt; " after the source path. For
        /// example, type LM, source /a and path /b give "LM /a -&gt; /b" once the final space is
        /// removed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(Type))
            {
                sb.Append(Type);
                sb.Append(" ");
            }

            if (!string.IsNullOrEmpty(Similarity))
            {
                sb.Append(Similarity);
                sb.Append(" ");
            }

            if (!string.IsNullOrEmpty(SrcPath))
            {
                sb.Append(SrcPath);
                sb.Append(" -> ");
            }

            if (!string.IsNullOrEmpty(Path))
            {
                sb.Append(Path);
                sb.Append(" ");
            }

            //remove last
            sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }
    }
}
