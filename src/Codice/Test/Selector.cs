/*
 * Applies a selector to a workspace. Each method writes the selector text to selector.txt in the
 * workspace directory, runs setselector with that relative file name and wkpath as CmdRunner's
 * path argument, then deletes the file. The variants differ in what they return: nothing, the exit
 * code, the raw output, or the output with progress headers removed by
 * ResultParser.GetCleanSwithToResult.
 */
using System;
using System.IO; 

namespace Codice.Test
 {
	public class Selector
	{
		public static void SetSelectorAndUpdate(SelectorGenerator selector, 
			string wkpath, string wkservername)
		{
			DoSetSelector(selector, wkpath, wkservername, string.Empty);
		}

		public static void SetSelectorAndUpdate(SelectorGenerator selector, 
			string wkpath, string wkservername, string updFlags)
		{
			DoSetSelector(selector, wkpath, wkservername, updFlags);
		}

		/// <summary>
		/// Unlike the other setters, this one takes raw selector text and returns the command's
		/// exit code instead of reading its output.
		/// </summary>
		public static int SetSelectorWithResult(string selectorContent,
			string wkpath, string wkservername)
		{
			// The command only gets the relative name selector.txt, so the file must exist in
			// wkpath, the directory handed to CmdRunner, before the command runs.
			FSHelper.WriteFile(Path.Combine(wkpath, "selector.txt"), selectorContent);

			int cmdRes = CmdRunner.ExecuteCommandWithResult(
				string.Format("cm setselector --file=selector.txt -wks={0}",
				wkservername), wkpath);

			File.Delete(Path.Combine(wkpath, "selector.txt"));

			return cmdRes;
		}
		public static string SetSelectorWithStringResult(SelectorGenerator selector, 
			string wkpath, string wkservername)
		{
			FSHelper.WriteFile(Path.Combine(wkpath, "selector.txt"), selector.SelectorString);

			string cmdRes = CmdRunner.ExecuteCommandWithStringResult(
				string.Format("cm setselector --file=selector.txt -wks={0}",
				wkservername), wkpath);

			File.Delete(Path.Combine(wkpath, "selector.txt"));

			return cmdRes;

		}

		// Update to new dynamic revision and return output
		public static string SetSelectorWithSilentUpdateResult(SelectorGenerator selector,
			string wkpath, string wkservername)
		{
			return DoSetSelectorWithUpdateResult(
				selector, wkpath, wkservername, true/*bSilent*/);
		}

		// Update to new dynamic revision and return output
		public static string SetSelectorWithUpdateResult(SelectorGenerator selector,
			string wkpath, string wkservername)
		{
			return DoSetSelectorWithUpdateResult(
				selector, wkpath, wkservername, false/*bSilent*/);
		}

		/// <summary>
		/// bSilent adds --silent. The output then has its progress headers stripped, so callers see
		/// only the remaining lines with \n endings.
		/// </summary>
		static string DoSetSelectorWithUpdateResult(SelectorGenerator selector, string wkpath, 
			string wkservername, bool bSilent)
		{
			FSHelper.WriteFile(Path.Combine(wkpath, "selector.txt"), selector.SelectorString);

			string flagSilent = bSilent ? "--silent" : string.Empty;
			string cmdRes = CmdRunner.ExecuteCommandWithStringResult(
				string.Format("cm setselector --file=selector.txt {1} -wks={0}",
				wkservername, flagSilent), wkpath);

			File.Delete(Path.Combine(wkpath, "selector.txt"));

			return ResultParser.GetCleanSwithToResult(cmdRes);
		}

		/// <summary>
		/// Always passes --silent and appends updFlags verbatim, which is empty for the short
		/// overload. The selector text is logged first so the test output shows what was applied.
		/// </summary>
		static void DoSetSelector(SelectorGenerator selector, string wkpath,
			string wkservername, string updFlags)
		{
			FSHelper.WriteFile(Path.Combine(wkpath, "selector.txt"), selector.SelectorString);

			PNUnit.Framework.PNUnitServices.Get().WriteLine(
                String.Format("Setting selector [{0}]", selector.SelectorString));

			CmdRunner.ExecuteCommand(
				string.Format("cm setselector --silent --file=selector.txt {1} -wks={0}",
				wkservername, updFlags), wkpath);

			File.Delete(Path.Combine(wkpath, "selector.txt"));
		}

		/// <summary>
		/// wkSpec is placed before -wks to pick the target workspace, while the selector file is
		/// still written to and deleted from wkpath.
		/// </summary>
		public static void SetSelectorOnWkSpec(SelectorGenerator selector,
			string wkSpec, string wkpath, string wkservername)
		{
			FSHelper.WriteFile(Path.Combine(wkpath, "selector.txt"), selector.SelectorString);

			CmdRunner.ExecuteCommand(
				string.Format("cm setselector --file=selector.txt {0} -wks={1}",
				wkSpec, wkservername), wkpath);

			File.Delete(Path.Combine(wkpath, "selector.txt"));
		}
	}
}
