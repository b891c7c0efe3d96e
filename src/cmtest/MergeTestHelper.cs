/*
 * Static helpers for merge tests that drive the cm command-line client inside a workspace and
 * assert on its text output. Setup methods create a main and a task branch per test case, and they
 * commit each add, move or delete right away. Merge methods run plain, interactive or
 * machine-readable merges. All interactive overloads funnel into two methods that build an
 * InteractiveMerge and feed it the answer sequences produced by the resolution helpers. Check
 * methods split or regex-scan the command output, mostly through ResultParser, and assert that the
 * expected operations, conflicts or errors appear, stripping any '#' suffix from paths before
 * comparing.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using NUnit.Framework;

using PNUnit.Framework;
using Codice.Test;

namespace cmtest {
	public class MergeTestHelper {
		
		#region Error Messages
		/// <summary>
		/// Matches the leading text of CONFLICTS_DEPENDENCIES_FORMAT up to the point where the
		/// nested error is inserted.
		/// </summary>
		public const String CONFLICTS_DEPENDENCE_ERROR =
			"The conflict resolution cannot be applied because it depends on resolving other conflicts. Please try to resolve conflicts in a different order.";

		/// <summary>
		/// The {0} slot takes one of the three item formats below, so a full expected message is
		/// built by nesting two String.Format calls.
		/// </summary>
		private const String CONFLICTS_DEPENDENCIES_FORMAT =
			"The conflict resolution cannot be applied because it depends on " +
			"resolving other conflicts. Please try to resolve conflicts in a different order. The conflict resolution returned the following " +
			"error: {0}";

		/// <summary>
		/// This format stops right after the opening quote of the path, so a message built from it
		/// is only a prefix. CheckConflictsDependenceItemNotFound therefore uses StartsWith rather
		/// than Equals.
		/// </summary>
		private const String ITEM_CANNOT_BE_FOUND_ON_TREE_FORMAT =
			"The item {0} cannot be found on tree (last known path for item: '";

		private const String ITEM_CANNOT_BE_MOVED_INSIDE_ITSELF_FORMAT =
			"The item '{0}' cannot be moved inside itself '{1}'.";

		private const String ITEM_ALREADY_LOADED_ON_TREE_FORMAT =
			"The item {0} is already loaded on tree on path '{1}'.";
		#endregion

		#region Merge Conflicts

		/// <summary>
		/// Conflict headers that CheckConflict looks for at the start of a result line; the header
		/// is followed by a Source line and then a Destination line.
		/// </summary>
		public const String EVIL_TWIN_CONFLICT = "Evil twin conflict";
		public const String MOVED_EVIL_TWIN_CONFLICT = "Moved evil twin conflict";
		public const String CYCLE_MOVE_CONFLICT = "Cycle move conflict";
		public const String DIVERGENT_MOVE_CONFLICT = "Divergent move conflict";
		public const String ADD_MOVE_CONFLICT = "Add/Move conflict";
		public const String MOVE_ADD_CONFLICT = "Move/Add conflict";
		public const String CHANGE_DELETE_CONFLICT = "Change/Delete conflict";
		public const String DELETE_CHANGE_CONFLICT = "Delete/Change conflict";
		public const String MOVE_DELETE_CONFLICT = "Move/Delete conflict";
		public const String MOVE_SOURCE_DELETE_CONFLICT = "Move out of delete conflict";
		public const String DELETE_MOVE_CONFLICT = "Delete/Move conflict";
		public const String DELETE_DELETE_WARNING = "Delete delete warning";
		public const String LOADED_TWICE_CONFLICT = "Item loaded twice conflict";

		/// <summary>
		/// These values contain the same text as FIELD_SEPARATOR, so they can be found in output
		/// produced with that separator by EclipseFindMergeTaskBranch and checked by the
		/// CheckEclipse methods.
		/// </summary>
		public const String ADD_ON_SRC_CONFLICT = "APPLYdef#_#sepADDdef#_#sep";
		public const String MOVE_ON_SRC_CONFLICT = "APPLYdef#_#sepMVdef#_#sep";
		public const String MODIFY_ON_SRC_CONFLICT = "FILE_SRCdef#_#sep";
		public const String REMOVE_ON_SRC_CONFLICT = "APPLYdef#_#sepRMdef#_#sep";
		public const String FILE_CONFLICT = "FILE_CONFLICTdef#_#sep";

		#endregion

		#region Conflicts parsers constants
		/// <summary>
		/// Name of the regex group that the CheckXToApply patterns use to capture the path.
		/// </summary>
		private const string SPEC_GROUP_NAME = "spec";
		/// <summary>
		/// Passed to cm as the line and field separators in EclipseFindMergeTaskBranch;
		/// START_LINE_SEPARATOR is also the token the CheckEclipse methods split on.
		/// </summary>
		private const string START_LINE_SEPARATOR = "start@_@line";
		private const string END_LINE_SEPARATOR = "new@_@line";
		private const string FIELD_SEPARATOR = "def#_#sep";
		
		/// <summary>
		/// Both test branches in SetUpCaseAndPointToTaskBranch are created from this changeset
		/// number.
		/// </summary>
		private const int CSET_BASE = 1;
		
		public const string FIRST_PATH_IN_USE_PREFFIX = "(name_conflict)_";
		public const string OTHER_PATH_IN_USE_PREFFIX_FORMAT =
			"(name_conflict({0}))_";
		public const string VIRTUAL_PATH_DECORATOR =
			"(virtual ancestor, revision on cs:{0})";

		/// <summary>
		/// Repository path separator used by GetCmPath; it is the forward slash no matter what
		/// platform runs the tests.
		/// </summary>
		private static string CM_SEPARATOR = "/";
		#endregion
		
		#region Merge Conflicts Ouput constants
		/// <summary>
		/// Prefixes searched for in the two lines that follow a conflict header; the text after
		/// them is compared with the expected src and dst.
		/// </summary>
		private const string SRC_CONFLICT = "Source: ";
		private const string DST_CONFLICT = "Destination: ";
		#endregion
		
		/// <summary>
		/// Builds "&lt;operation&gt; &lt;path&gt;", e.g. Added and "/src/a.txt" give "Added
		/// /src/a.txt", the same shape CheckConflict compares against. An operation other than the
		/// three handled leaves opstr empty, giving " /src/a.txt" with a leading space.
		/// </summary>
		public static string GetMergeConflictOpString(
			MergeConflictOperation op, string path) {
			string opstr=string.Empty;
			
			if (op==MergeConflictOperation.Added)
				opstr="Added";
			
			if (op==MergeConflictOperation.Modified)
				opstr="Modified";

			if (op==MergeConflictOperation.Deleted)
				opstr="Deleted";

			return string.Format("{0} {1}", opstr, path);
		}
		
		public static string GetMergeConflictMoveString(
			string srcpath, string dstpath) {
			return string.Format("Moved from {0} to {1}", srcpath, dstpath);
		}
		
		/// <summary>
		/// Runs a non-interactive merge from the named branch, then checks in, clears the workspace
		/// and updates it through ExecutePostMergeActions. It returns only the merge command's
		/// output.
		/// </summary>
		public static string MergeTaskBranch(string branchName,
			string	servername, string	wkpath) {
			string cmdres = CmdRunner.ExecuteCommandWithStringResult(String.Format("cm merge {0} --merge -wks={1}",
				branchName, servername), wkpath);
	
			ExecutePostMergeActions(servername, wkpath, false);	
				
			return cmdres; 
		}

		public static string InteractiveMergeTaskBranch(string branchName,
			string	servername, string	wkpath, string[] resolution) {
			return InteractiveMergeTaskBranch(branchName,
				servername, wkpath, resolution, false);
		}

		/// <summary>
		/// Unlike the other interactive overloads, this one sets no strategy and no path, and it
		/// calls the InteractiveMerge entry point for a merge expected to fail.
		/// </summary>
		public static string InteractiveMergeTaskBranchWithExpectedError(
			string branchName, string servername, string wkpath, string[] resolution) {

			InteractiveMerge interMerge = new InteractiveMerge();

			string cmdres = interMerge.MergeInteractiveBranchWithExpectedError(branchName, resolution,
				wkpath, servername);

			return cmdres;
		}

		/// <summary>
		/// Note that this changeset overload defaults bAllSameResolution to true, while the
		/// matching four-argument InteractiveMergeTaskBranch defaults it to false.
		/// </summary>
		public static string InteractiveMergeFromCset(long csetFrom,
				string servername, string wkpath, string[] resolution) {
			return InteractiveMergeFromCset(csetFrom, servername,
				wkpath, resolution, true);
		}

		public static string InteractiveMergeTaskBranch(string branchName,
			string cmPathToMerge,
			string	servername, string	wkpath, string[] resolution) {
			return InteractiveMergeTaskBranch(branchName, cmPathToMerge,
				servername, wkpath, resolution, false);
		}

		/// <summary>
		/// Also defaults bAllSameResolution to true, like the four-argument changeset overload.
		/// </summary>
		public static string InteractiveMergeFromCset(long csetFrom,
				string cmPathToMerge,
		        string servername, string wkpath, string[] resolution) {
		    return InteractiveMergeFromCset(csetFrom, cmPathToMerge,
		        servername, wkpath, resolution, true);
		}

		/// <summary>
		/// The overloads below only fill in defaults: a null strategy, string.Empty for
		/// cmPathToMerge when none is given, and a bAllSameResolution value. They all end in the
		/// seven-argument methods that do the work.
		/// </summary>
		public static string InteractiveMergeTaskBranch(string branchName,
			string cmPathToMerge,
			string	servername, string	wkpath, string[] resolution,
			bool bAllSameResolution)
		{
			return InteractiveMergeTaskBranch(
				branchName, null /*strategy*/,
				cmPathToMerge, servername, wkpath, resolution,
				bAllSameResolution);
		}

		public static string InteractiveMergeFromCset(long csetFrom,
				string cmPathToMerge,
				string servername, string wkpath, string[] resolution,
				bool bAllSameResolution) {
			return InteractiveMergeFromCset(
				csetFrom, null /*strategy*/,
				cmPathToMerge, servername, wkpath, resolution,
				bAllSameResolution);
		}

		public static string InteractiveMergeTaskBranch(string branchName,
			string	servername, string	wkpath, string[] resolution,
			bool bAllSameResolution) {
			return InteractiveMergeTaskBranch(branchName, null /*strategy*/,
				string.Empty, servername, wkpath, resolution, bAllSameResolution);
		}

		public static string InteractiveMergeFromCset(long csetFrom,
				string servername, string wkpath, string[] resolution,
				bool bAllSameResolution) {
			return InteractiveMergeFromCset(csetFrom, null /*strategy*/,
				string.Empty, servername, wkpath, resolution, bAllSameResolution);
		}

		public static string InteractiveMergeTaskBranch(string branchName,
			string strategy, string cmPathToMerge,
			string	servername, string	wkpath, string[] resolution) {
			return InteractiveMergeTaskBranch(branchName, strategy, cmPathToMerge,
				servername, wkpath, resolution, false);
		}

		public static string InteractiveMergeFromCset(long csetFrom,
				string strategy, string cmPathToMerge,
		        string servername, string wkpath, string[] resolution) {
		    return InteractiveMergeFromCset(csetFrom, strategy, cmPathToMerge,
		        servername, wkpath, resolution, false);
		}

		/// <summary>
		/// Every interactive branch merge ends here. A new InteractiveMerge is created per call, so
		/// strategy and answers do not carry over between merges. The strategy must be set before
		/// MergeInteractiveBranch runs.
		/// </summary>
		public static string InteractiveMergeTaskBranch(string branchName,
			string strategy, string cmPathToMerge,
			string servername, string wkpath, string[] resolution,
			bool bAllSameResolution) {
			InteractiveMerge interMerge = new InteractiveMerge();

			interMerge.SetMergeStrategy(strategy);

			string cmdres = interMerge.MergeInteractiveBranch(branchName,
				cmPathToMerge, resolution, wkpath, servername, bAllSameResolution);

			return cmdres; 
		}

		/// <summary>
		/// Changeset counterpart of the method above, with the same order of steps: set the
		/// strategy, then run the merge with the given answers.
		/// </summary>
		public static string InteractiveMergeFromCset(long csetFrom,
				string strategy, string cmPathToMerge,
				string servername, string wkpath, string[] resolution,
				bool bAllSameResolution) {
		    InteractiveMerge interMerge = new InteractiveMerge();
		
		    interMerge.SetMergeStrategy(strategy);
		
		    string cmdres = interMerge.MergeInteractiveFromCset(
				csetFrom, cmPathToMerge, resolution, wkpath,
				servername, bAllSameResolution);

		    return cmdres;
		}

		/// <summary>
		/// Merges with the given answers, then checks in and refreshes the workspace; any merge
		/// errors appear only in the returned output.
		/// </summary>
		public static string MergeTaskBranchWithResolution(string branchName,
				string	servername, string	wkpath, string[] resolution) {
			return MergeTaskBranchWithResolution(branchName, null /*strategy*/,
					servername, wkpath, resolution, false);
		}

		public static string MergeFromCsetWithResolution(long csetFrom,
				string servername, string wkpath, string[] resolution) {
			return MergeFromCsetWithResolution(csetFrom, null /*strategy*/,
					servername, wkpath, resolution, false);
		}

		/// <summary>
		/// Same as MergeTaskBranchWithResolution except that bAllSameResolution is true.
		/// </summary>
		public static string MergeTaskBranchWithAllSameResolution(
				string branchName,
				string servername, string wkpath, string[] resolution) {
			return MergeTaskBranchWithResolution(branchName, null /*strategy*/,
					servername, wkpath, resolution, true);
		}

		public static string MergeFromCsetWithAllSameResolution(
				long csetFrom,
				string servername, string wkpath, string[] resolution) {
			return MergeFromCsetWithResolution(csetFrom, null /*strategy*/,
					servername, wkpath, resolution, true);
		}

		/// <summary>
		/// Runs the interactive merge over the whole tree, passing string.Empty as the path, and
		/// only then performs the checkin, cleanup and update. Running the post-merge actions
		/// earlier would commit nothing from the merge.
		/// </summary>
		public static string MergeTaskBranchWithResolution(string branchName,
				string strategy, string servername, string wkpath, string[] resolution,
				bool bAllSameResolution) {
			string cmdres = InteractiveMergeTaskBranch(branchName, strategy,
					string.Empty, servername, wkpath, resolution, bAllSameResolution);

			ExecutePostMergeActions(servername, wkpath, false);

			return cmdres;
		}

		/// <summary>
		/// Unlike the branch variant above, no checkin, cleanup or update runs here; the workspace
		/// is left holding the merge result.
		/// </summary>
		public static string MergeFromCsetWithResolution(long csetFrom, string strategy,
				string servername, string wkpath, string[] resolution,
				bool bAllSameResolution) {
			string cmdres = InteractiveMergeFromCset(csetFrom, strategy,
					string.Empty, servername, wkpath, resolution, bAllSameResolution);

			return cmdres;
		}

		/// <summary>
		/// Lists merge links in the repository as one string per line of cm find output; --nototal
		/// leaves the count line out of the results.
		/// </summary>
		public static IList GetMergesOnRepository(string wkpath, string wkservername, string repository) {
			string cmdres = CmdRunner.ExecuteCommandWithStringResult(String.Format("cm find merge --nototal -wks={0} on repository '{1}'",
				wkservername, repository), wkpath);

			return ResultParser.GetListResults(cmdres, false);
		}
		
		/// <summary>
		/// Machine-readable merge that applies changes without prompts and writes its results to
		/// mergeresultfile and solvedconflictsfile.
		/// </summary>
		public static string EclipseMergeTaskBranch( string branchName,
			string	servername, string	wkpath, string mergeresultfile,
			string solvedconflictsfile) {
			return CmdRunner.ExecuteCommandWithStringResult(String.Format(
				"cm merge {1} --merge --nointeractiveresolution --silent --machinereadable " +
				"--mergeresultfile={2} --solvedconflictsfile={3} -wks={0}",
				servername, branchName, mergeresultfile, solvedconflictsfile), wkpath);
		}
		
		/// <summary>
		/// Omits --merge, so it reports conflicts with their contributors rather than applying
		/// them. It sets the separators explicitly so the CheckEclipse methods can split the output
		/// on START_LINE_SEPARATOR.
		/// </summary>
		public static string EclipseFindMergeTaskBranch( string branchName,
			string	servername, string	wkpath, string mergeresultfile,
			string solvedconflictsfile) {
			return CmdRunner.ExecuteCommandWithStringResult(String.Format(
				"cm merge {1} --nointeractiveresolution --printcontributors --machinereadable " +
				"--mergeresultfile={2} --solvedconflictsfile={3} --startlineseparator={4} --endlineseparator={5} --fieldseparator={6} -wks={0}",
				servername, branchName, mergeresultfile, solvedconflictsfile, START_LINE_SEPARATOR,
				END_LINE_SEPARATOR, FIELD_SEPARATOR), wkpath);
		}

		/// <summary>
		/// Resolves a single conflict, chosen by index, with the given option. Earlier resolutions
		/// are recorded in the same two files, so reusing them across calls carries that state
		/// forward.
		/// </summary>
		public static string EclipseResolveMergeTaskBranchConflict(string branchName,
			string	servername, string	wkpath, string mergeresultfile,
			string solvedconflictsfile, int conflictIndex, string resolutionoption) {
			return CmdRunner.ExecuteCommandWithStringResult(String.Format(
				"cm merge {1} --merge --nointeractiveresolution --silent --machinereadable " +
				"--mergeresultfile={2} --solvedconflictsfile={3} --resolveconflict --conflict={4} --resolutionoption={5} -wks={0}",
				servername, branchName, mergeresultfile, solvedconflictsfile, conflictIndex, resolutionoption), wkpath);
		}

		/// <summary>
		/// Same as above, but fixes the option to rename and passes the new name as the resolution
		/// info.
		/// </summary>
		public static string EclipseResolveMergeTaskBranchConflictRenaming(string branchName,
			string	servername, string	wkpath, string mergeresultfile,
			string solvedconflictsfile, int conflictIndex, string newName) {
			return CmdRunner.ExecuteCommandWithStringResult(String.Format(
				"cm merge {1} --merge --nointeractiveresolution --silent --machinereadable " +
				"--mergeresultfile={2} --solvedconflictsfile={3} --resolveconflict --conflict={4} --resolutionoption=rename --resolutioninfo={5} -wks={0}",
				servername, branchName, mergeresultfile, solvedconflictsfile, conflictIndex, newName), wkpath);
		}

		/// <summary>
		/// Same as the branch overload with answers, except that bCheckinForced can add --nchk to
		/// the checkin.
		/// </summary>
		public static string MergeTaskBranchWithResolution(string branchName,
			string	servername, string	wkpath, string[] resolution,
			bool bCheckinForced)
		{
			string cmdres = InteractiveMergeTaskBranch(
				branchName, servername, wkpath, resolution, false);

			ExecutePostMergeActions(servername, wkpath, bCheckinForced);	
				
			return cmdres; 
		}

		/// <summary>
		/// The order matters: the checkin must run before the workspace files are deleted, or the
		/// merged changes would be lost. The update then reloads the workspace from the repository
		/// so the next step starts from committed content.
		/// </summary>
		static void ExecutePostMergeActions(string servername, string wkpath,
			bool bCheckinForced)
		{
			// When the flag is false the format leaves an empty slot, which only adds an extra
			// space to the command.
			string checkinForceParam = bCheckinForced ? "--nchk" : string.Empty;

			CmdRunner.ExecuteCommand(String.Format(
				"cm ci {0} -wks={1}",
				checkinForceParam, servername), wkpath);

			FSHelper.DeleteDirectoryChilds(wkpath, true);
			
			CmdRunner.ExecuteCommand(String.Format(
				"cm update . -wks={0}",
				servername), wkpath);		
		}
		
		/// <summary>
		/// Each array element is one answer to an interactive conflict prompt, given in order.
		/// Option 2 is used for source, 1 for destination, and 3 for rename, which must be followed
		/// by the new name as its own answer.
		/// </summary>
		public static String[] GetSourceResolution() {
			return new string[]{"2"};
		}

		public static String[] GetDestinationResolution() {
			return new string[]{"1"};
		}

		/// <summary>
		/// Rename takes two answers, so a single conflict consumes two array entries.
		/// </summary>
		public static String[] GetRenameResolution(string newname) {
			return new string[]{"3", newname};
		}

		public static String[] GetSourceSourceResolution() {
			return new string[]{"2", "2"};
		}

		public static String[] GetSourceSourceSourceResolution() {
			return new string[]{"2", "2", "2"};
		}

		public static String[] GetSourceDestinationResolution() {
			return new string[]{"2", "1"};
		}

		public static String[] GetSourceRenameResolution(string newname) {
			return new string[]{"2", "3", newname};
		}

		public static String[] GetDestinationSourceResolution() {
			return new string[]{"1", "2"};
		}

		public static String[] GetDestinationDestinationResolution() {
			return new string[]{"1", "1"};
		}

		public static String[] GetDestinationDestinationDestinationResolution() {
			return new string[]{"1", "1", "1"};
		}

		public static String[] GetDestinationRenameResolution(string newname) {
			return new string[]{"1", "3", newname};
		}

		public static String[] GetRenameSourceResolution(string newname) {
			return new string[]{"3", newname, "2"};
		}

		public static String[] GetRenameDestinationResolution(string newname) {
			return new string[]{"3", newname, "1"};
		}

		/// <summary>
		/// Four answers for two conflicts: "3" and the name for the first, then "3" and the name
		/// for the second.
		/// </summary>
		public static String[] GetRenameRenameResolution(string newname1, string newname2) {
			return new string[]{"3", newname1, "3", newname2};
		}

		public static ArrayList GetPathsFromCopyMergeResult(string cmdres) {
			return new ArrayList();
		}
		
		public static void CheckExpectedMerges(
			string[] emerges, ArrayList merges, string wkpath, bool iscopymerge) {
		}
		
		public static ArrayList GetPathsFromMergeResult(string cmdres) {
			return new ArrayList();
		}

		/// <summary>
		/// Requires at least one output line, and the first line must equal the message exactly,
		/// with no surrounding text.
		/// </summary>
		public static void CheckNoMergesDetected(string cmdres) {
			IList results = ResultParser.GetListResults(cmdres);

			Assert.IsTrue(results.Count > 0, "The message was empty and must be \"No merges detected\".");
			Assert.AreEqual("No merges detected", results[0]);
		}

		/// <summary>
		/// The patterns below run line by line because '.' does not match a newline, so each greedy
		/// (?&lt;spec&gt;.+) stays within one output line.
		/// </summary>
		public static void CheckAddsToApply(string cmdres, string[] expectedPaths) {
			string pattern = @"The item (?<spec>.+) has been added on source and will be added as result of the merge";
			CheckMergeOperationsForPaths(pattern, cmdres, expectedPaths);
		}
		
		public static void CheckDeletesToApply(string cmdres, string[] expectedPaths) {
			string pattern = @"The item (?<spec>.+) has been deleted on source and will be deleted as result of the merge";
			CheckMergeOperationsForPaths(pattern, cmdres, expectedPaths);
		}

		/// <summary>
		/// Only the destination path is captured; the source path before "has been moved to" is
		/// matched but ignored.
		/// </summary>
		public static void CheckMovesToApply(string cmdres, string[] expectedDstPaths) {
			string pattern = @"The item .+ has been moved to (?<spec>.+) on source and will be moved as result of the merge";
			CheckMergeOperationsForPaths(pattern, cmdres, expectedDstPaths);
		}

		public static void CheckChangesToApply(string cmdres, string[] expectedPaths) {
			string pattern = @"The file (?<spec>.+) was modified on source and will replace the destination version";
			CheckMergeOperationsForPaths(pattern, cmdres, expectedPaths);
		}

		public static void CheckDiscardedDeletes(string cmdres, string[] expectedDstPaths) {
			string pattern = @"The item (?<spec>.+) was deleted on source but it has been discarded during merge because it was already deleted on destination";
			CheckMergeOperationsForPaths(pattern, cmdres, expectedDstPaths);
		}

		public static void CheckDiscardedMoves(string cmdres, string[] expectedDstPaths) {
			throw new NotImplementedException("CheckDiscardedMoves");
		}
		
		public static void CheckEvilTwinConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, EVIL_TWIN_CONFLICT, src, dst);
		}

		public static void CheckMovedEvilTwinConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, MOVED_EVIL_TWIN_CONFLICT, src, dst);
		}

		public static void CheckCycleMoveConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, CYCLE_MOVE_CONFLICT, src, dst);
		}

		public static void CheckDivergentMoveConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, DIVERGENT_MOVE_CONFLICT, src, dst);
		}

		public static void CheckAddMoveConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, ADD_MOVE_CONFLICT, src, dst);
		}
		
		public static void CheckMoveAddConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, MOVE_ADD_CONFLICT, src, dst);
		}
		
		public static void CheckChangeDeleteConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, CHANGE_DELETE_CONFLICT, src, dst);
		}

		public static void CheckDeleteChangeConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, DELETE_CHANGE_CONFLICT, src, dst);
		}

		public static void CheckMoveSourceDeleteConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, MOVE_SOURCE_DELETE_CONFLICT, src, dst);
		}

		public static void CheckMoveDeleteConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, MOVE_DELETE_CONFLICT, src, dst);
		}

		public static void CheckDeleteMoveConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, DELETE_MOVE_CONFLICT, src, dst);
		}

		public static void CheckDeleteDeleteWarning(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, DELETE_DELETE_WARNING, src, dst);
		}		

		public static void CheckLoadedTwiceConflict(
			string cmdres, string src, string dst) {
			CheckConflict(cmdres, LOADED_TWICE_CONFLICT, src, dst);
		}		

		/// <summary>
		/// The expected message is built only up to the opening quote of the path, so StartsWith
		/// accepts any last-known path that follows.
		/// </summary>
		public static void CheckConflictsDependenceItemNotFound(
			string cmdres, string itemId) {
			ArrayList results = ResultParser.GetListResults(cmdres, false);

			string expectedError = String.Format(
					CONFLICTS_DEPENDENCIES_FORMAT,
					String.Format(
						ITEM_CANNOT_BE_FOUND_ON_TREE_FORMAT,
						itemId));

			foreach (string message in results) {
				if (message.StartsWith(expectedError))
					return;
			}

			Assert.Fail("The expected error '{0}' has not been found.",
					  expectedError);
		}

		/// <summary>
		/// Unlike the item-not-found check, this needs an exact match, so itemId and path must
		/// reproduce the output character for character.
		/// </summary>
		public static void CheckConflictsDependenceItemAlreadyLoaded(
			string cmdres, string itemId, string path) {
			ArrayList results = ResultParser.GetListResults(cmdres, false);

			string expectedError = String.Format(
					CONFLICTS_DEPENDENCIES_FORMAT,
					String.Format(
						ITEM_ALREADY_LOADED_ON_TREE_FORMAT,
						itemId, path));

			foreach (string message in results) {
				if (message.Equals(expectedError))
					return;
			}

			Assert.Fail("The expected error '{0}' has not been found.",
					  expectedError);
		}

		public static void CheckConflictsDependenceMoveInsideItself(
			string cmdres, string srcPath, string dstPath) {
			ArrayList results = ResultParser.GetListResults(cmdres, false);

			string expectedError = String.Format(
					CONFLICTS_DEPENDENCIES_FORMAT,
					String.Format(ITEM_CANNOT_BE_MOVED_INSIDE_ITSELF_FORMAT, srcPath, dstPath));

			foreach (string message in results) {
				if (message.Equals(expectedError))
					return;
			}

			Assert.Fail("The expected error '{0}' has not been found.",
					  expectedError);
		}

		/// <summary>
		/// Matching ignores case. The number of matches must equal the number of expected paths
		/// before any path is compared. Found and expected paths both go through
		/// FSHelper.FormatPath, so separator differences do not cause a mismatch.
		/// </summary>
		static void CheckMergeOperationsForPaths(string pattern, string cmdres, string[] expectedPaths) {
			Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
			MatchCollection matches = regex.Matches(cmdres);
			
			Assert.AreEqual(expectedPaths.Length, matches.Count, "Incorrect number of paths found");
			
			ArrayList paths = new ArrayList();
			
			foreach (Match match in matches) {
				// Anything from the first '#' onward is dropped before formatting, e.g.
				// "/src/a.txt#x" becomes "/src/a.txt".
				string path = match.Groups[SPEC_GROUP_NAME].ToString();
				path = GetCleanStringWithoutSpec(path);
				path = FSHelper.FormatPath(path);
				
				paths.Add(path);
			}
			
			for(int i = 0; i < expectedPaths.Length; i++) {		
				String cleanPath = FSHelper.FormatPath(expectedPaths[i]);			
				// This is a membership test, so the order of the expected paths does not have to
				// match the output order.
				Assert.Contains(cleanPath, paths, "The expected path {0} was not found", expectedPaths[i]);
			}
		}

		static string GetCleanConflictSrcOperation(string operationLine) {
			return GetCleanConflictContributorOpreation(operationLine, SRC_CONFLICT);
		}

		static string GetCleanConflictDstOperation(string operationLine) {
			return GetCleanConflictContributorOpreation(operationLine, DST_CONFLICT);
		}

		/// <summary>
		/// Returns null for empty input or when the prefix is missing, and CheckConflict treats
		/// null as a mismatch. Otherwise the text after the first occurrence of the prefix is
		/// trimmed and cut at '#', e.g. "Source: Added /a.txt" gives "Added /a.txt".
		/// </summary>
		static string GetCleanConflictContributorOpreation(string operationLine, string contributor) {
			if (String.IsNullOrEmpty(operationLine))
				return null;
				
			int indexStr = operationLine.IndexOf(contributor);
			
			if (indexStr == -1)
				return null;
			
			operationLine = operationLine.Substring(indexStr + contributor.Length).Trim();
			
			return GetCleanStringWithoutSpec(operationLine);
		}
		
		/// <summary>
		/// Returns the string unchanged when it has no '#'; otherwise it keeps only the part before
		/// the first '#'.
		/// </summary>
		static string GetCleanStringWithoutSpec(string str) {
			int index = str.IndexOf("#");
			
			if (index == -1) 	
				return str;
				
			return str.Substring(0, index);
		}
	
		/// <summary>
		/// Adds a leading separator when it is missing: ("src", "a.txt") gives "/src/a.txt", and
		/// ("/src", "") gives "/src". Only an exactly empty itemName skips the trailing part.
		/// </summary>
		public static string GetCmPath(string dirName, string itemName) {
			string relativeDirName = dirName.StartsWith(CM_SEPARATOR)? dirName : CM_SEPARATOR + dirName;
			
			if (itemName == String.Empty)
				return relativeDirName;
			
			return relativeDirName + CM_SEPARATOR + itemName;
		}

		public static string GetCmPath(string dirName) {
			return GetCmPath(dirName, String.Empty);
		}
		
		/// <summary>
		/// A single trailing directory separator is removed from each argument first, so "C:\wk\"
		/// and "C:\wk" behave the same. Example: path "C:\wk\src\a.txt" with root "C:\wk\" leaves
		/// "\src\a.txt", which ToCMFormat turns into "/src/a.txt".
		/// </summary>
		public static string ClientToCM(string path, string wkRootPath) {
			if (path[path.Length - 1] == Path.DirectorySeparatorChar)
				path = path.Remove(path.Length - 1, 1);
			
			if (wkRootPath[wkRootPath.Length - 1] == Path.DirectorySeparatorChar) 
				wkRootPath = wkRootPath.Remove(wkRootPath.Length - 1, 1);
			
			if (!IsContained(path, wkRootPath))
				throw new Exception("Specified path doesn't belong to the workspace path");
				
			return ToCMFormat(path.Substring(wkRootPath.Length));
		}
		
		/// <summary>
		/// A prefix test that ignores case on Windows and respects case elsewhere, matching the
		/// usual case handling of those file systems.
		/// </summary>
		static bool IsContained(string path, string wkRootPath) {
			string tmpPath, wkPath;
			
			if (PlatformIdentifier.IsWindows()) {
				tmpPath = path.ToUpper();
				wkPath = wkRootPath.ToUpper();
			} else {
				tmpPath = path;
				wkPath = wkRootPath;
			}
				
			return tmpPath.IndexOf(wkPath) == 0;
		}
		
		/// <summary>
		/// Converts backslashes to slashes and makes sure there is a leading slash; an empty
		/// remainder, which happens when path equals the workspace root, becomes "/".
		/// </summary>
		static string ToCMFormat(string path) {		
			string tmpPath = path.Replace('\\', '/');
			
			if (tmpPath.Length > 0) {
				if (tmpPath[0] != '/') {
					tmpPath = "/" + tmpPath;
				}
			} else {
				tmpPath = "/";
			}
			
			return tmpPath;
		}

		/// <summary>
		/// Uses default content that names the item, so files added this way differ from one
		/// another.
		/// </summary>
		public static void Add(string item, string servername, string wkpath) {
			Add(item, servername, wkpath, string.Format("INITIAL CONTENT OF {0}", item));
		}

		/// <summary>
		/// Any existing file is removed before writing. The add uses --coparent, and the checkin
		/// follows at once, so each call produces its own changeset.
		/// </summary>
		public static void Add(string item, string servername, string wkpath, string content) {
			if (File.Exists(Path.Combine(wkpath,item)))
				FSHelper.DeleteFile(Path.Combine(wkpath,item));

			FSHelper.WriteFile(Path.Combine(wkpath,item), content);

			CmdRunner.ExecuteCommand(String.Format(
				"cm add {0} --coparent -wks={1}", item, servername), wkpath);

			CmdRunner.ExecuteCommand(String.Format(
				"cm ci -wks={0}", servername), wkpath);
		}

		/// <summary>
		/// Recreates the directory empty before adding it, so any earlier contents are dropped
		/// rather than added with it.
		/// </summary>
		public static void AddDirectory(string item, string servername, string wkpath) {
			if (Directory.Exists(Path.Combine(wkpath,item)))
				FSHelper.DeleteDirectoryRecurse(Path.Combine(wkpath,item), true);

			Directory.CreateDirectory(Path.Combine(wkpath,item));

			CmdRunner.ExecuteCommand(String.Format(
				"cm add {0} --coparent -wks={1}", item, servername), wkpath);

			CmdRunner.ExecuteCommand(String.Format(
				"cm ci -wks={0}", servername), wkpath);
		}

		/// <summary>
		/// Removes the item and checks in right away; Mv below also commits immediately, so each
		/// operation is a separate changeset.
		/// </summary>
		public static void Rm(string item, string servername, string wkpath) {
			CmdRunner.ExecuteCommand(String.Format(
				"cm rm {0} -wks={1}", item, servername), wkpath);

			CmdRunner.ExecuteCommand(String.Format(
				"cm ci -wks={0}", servername), wkpath);
		}

		public static void Mv(string oldpath, string newpath, string servername, string wkpath) {
			CmdRunner.ExecuteCommand(String.Format(
				"cm mv {0} {1} -wks={2}",
				oldpath, newpath, servername), wkpath);

			CmdRunner.ExecuteCommand(String.Format(
				"cm ci -wks={0}", servername), wkpath);
		}
		
		/// <summary>
		/// For case "c1" this creates "/main-c1" and its child "/main-c1/task001", both from
		/// changeset CSET_BASE. The main branch must be created first because the task branch is
		/// created under it. The workspace is then cleared before switching, so the task branch
		/// loads into an empty directory.
		/// </summary>
		public static void SetUpCaseAndPointToTaskBranch(String casename,
			string servername, string wkpath, ref ArrayList executedTests) {
			// The list is extended in place; the ref is not needed for that, since ArrayList is a
			// reference type.
			executedTests.Add(casename);
			
			CmdRunner.ExecuteCommand(String.Format(
				"cm mkbr {0} --changeset={1} -wks={2}", GetMainBranchName(casename), CSET_BASE, servername), wkpath);
		
			CmdRunner.ExecuteCommand(String.Format(
				"cm mkbr {0} --changeset={1} -wks={2}", GetTaskBranchName(casename), CSET_BASE, servername), wkpath);
			
			FSHelper.DeleteDirectoryChilds(wkpath, true);
			
			CmdRunner.ExecuteCommand(String.Format(
				"cm stb {0} -wks={1}", GetTaskBranchName(casename), servername), wkpath);			
		}
		
		public static void PointToMainBranch(String casename,
			string servername, string wkpath) {
			CmdRunner.ExecuteCommand(String.Format(
				"cm stb {0} -wks={1}", GetMainBranchName(casename), servername), wkpath);
		}
		
		public static string GetMainBranchName(String casename) {
			return String.Format("/main-{0}", casename);
		}
		
		public static string GetTaskBranchName(String casename) {
			return String.Format("/main-{0}/task001", casename);
		}
		
		/// <summary>
		/// Prints a status line for every recorded case before asserting, so a single failure does
		/// not hide the results of the other cases. A case fails only if its name is a key in
		/// testExceptions.
		/// </summary>
		public static void PrintErrors(ArrayList executedTests, Hashtable testExceptions) {
			bool fail = false;
			
			foreach (string test in executedTests) {
				if (testExceptions.ContainsKey(test)) {
					PNUnitServices.Get().WriteLine(String.Format("{0} -> FAILED", test));
					fail = true;
				} else {
					PNUnitServices.Get().WriteLine(String.Format("{0} -> OK", test));
				}
			}			
			
			Assert.False(fail, "Some resolution merge test cases failed");
		}		
		
		/// <summary>
		/// Both strings are lowercased before the substring search, so case differences in the
		/// message or in wkpath do not matter.
		/// </summary>
		public static void CheckNotApplicableResolution(string cmdres, string wkpath) {
			string expectedError = String.Format(
				"The conflict cannot be applied because other item is loaded in the path {0}",
				wkpath);
				
			expectedError = expectedError.ToLower();
			cmdres = cmdres.ToLower();
			bool containsExpectedError = cmdres.IndexOf(expectedError) != -1;
			
			Assert.True(containsExpectedError, "Expected [{0}] but [{1}] found", expectedError, cmdres);
		}
				
		/// <summary>
		/// Scans result lines for a header starting with the conflict name. The next line must hold
		/// the Source operation equal to src, and the line after it the Destination operation equal
		/// to dst. On a mismatch the index has already moved past the consumed lines, so scanning
		/// resumes after them. A header too close to the end of the output stops the scan and leads
		/// to the failure.
		/// </summary>
		static void CheckConflict(
			string cmdres, string conflict, string src, string dst) {
			ArrayList results = ResultParser.GetListResults(cmdres, false);

			for (int i = 0 ; i < results.Count ; i++) {
				string message = results[i] as string;
				
				if (String.IsNullOrEmpty(message))
					continue;
				
				if (message.StartsWith(conflict)) {
					if (++i >= results.Count) { break; }
					string sourceOp = GetCleanConflictSrcOperation(results[i] as string);
					        
					if (sourceOp == null || !sourceOp.Equals(src)) 
						continue;
					
					if (++i >= results.Count) { break; }
					string destinationOp = GetCleanConflictDstOperation(results[i] as string);
					        
					if (destinationOp == null || !destinationOp.Equals(dst)) 
						continue;
					
					return;
				}
			}
			
			Assert.Fail("The conflict '{0}' (src:'{1}' & dst:'{2}') was not found.", conflict, src, dst);
		}

		public static void CheckEclipseConflict(string cmdres, string conflictType,
			string item) {
			// Split takes the separator as a regex pattern; it contains no special characters, so
			// it matches literally.
			string[] lines = Regex.Split(cmdres, START_LINE_SEPARATOR);

			// Exactly five pieces are required, and only the last one is inspected; more or fewer
			// conflicts in the output fail here.
			Assert.True(lines.Length == 5, "The output lines is not the expected" +
				"one, only header and one conflict is expected");

			// Plain substring tests, so the conflict type and the item may appear anywhere in that
			// piece, in any field.
			bool conflicts = lines[4].IndexOf(conflictType) >= 0;

			Assert.True(conflicts,
				"The conflict '{0}' was not found.", conflictType);

			bool sourceitem = lines[4].IndexOf(item) >= 0;

			Assert.True(sourceitem,
				"The source item field '{0}' was not found.", item);
		}
		
		public static void CheckEclipseConflict(string cmdres, string conflictType,
			string src, string dst) {
			string[] lines = Regex.Split(cmdres, START_LINE_SEPARATOR);

			Assert.True(lines.Length == 5, "The output lines is not the expected" +
				"one, only header and one conflict is expected");

			bool conflicts = lines[4].IndexOf(conflictType) >= 0;

			Assert.True(conflicts,
				"The conflict '{0}' was not found.", conflictType);

			bool sourcesrc = lines[4].IndexOf(src) >= 0;

			Assert.True(sourcesrc,
				"The source src field '{0}' was not found.", src);

			bool sourcedst = lines[4].IndexOf(dst) >= 0;

			Assert.True(sourcedst,
				"The source dst field '{0}' was not found.", dst);
		}

		/// <summary>
		/// Returns the position of the first piece that contains all three strings, or -1 if none
		/// does. Counting starts at 0 with any text before the first separator, so a match in the
		/// second piece returns 1.
		/// </summary>
		public static int CheckEclipseContainsConflict(string cmdres, string conflictType,
			string src, string dst) {
			string[] lines = Regex.Split(cmdres, START_LINE_SEPARATOR);

			int conflictIndex = 0;

			foreach (string line in lines) {
				if (line.Contains(conflictType) && line.Contains(src)
					&& line.Contains(dst)) {
					return conflictIndex;
				}

				conflictIndex++;
			}

			return -1;
		}
	}
}
