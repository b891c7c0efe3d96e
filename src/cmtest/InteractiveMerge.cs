/*
 * Runs an interactive forced merge from a branch or from a changeset. Each entry point stores its
 * source, and optionally a repository path, in fields, then calls the base runner, which asks
 * GetCommand for the command line built from those fields. SetMergeStrategy has to be called
 * before the merge call for its option to be included. Nothing resets the fields, so values from
 * an earlier call on the same instance stay in later commands.
 */
namespace cmtest
{
	public class InteractiveMerge : InteractiveCommand
	{
		public string MergeInteractiveBranch(
			string branch, 
			string cmpath, 
			string[] inputs, 
			string wkpath, 
			string wkservername, 
			bool bAllSameResolution)
		{
			this.mCmPath = cmpath;
			return MergeInteractiveBranch(branch, inputs, wkpath, wkservername, bAllSameResolution);
		}
 
        public string MergeInteractiveFromCset(
			long csetFrom, 
			string cmpath, 
			string[] inputs, 
			string wkpath, 
			string wkservername, 
			bool bAllSameResolution)
        {
			this.mCmPath = cmpath;
			return MergeInteractiveFromCset(csetFrom, inputs, wkpath, wkservername, bAllSameResolution);
        }

        public string MergeInteractiveBranch(string branch, string[] inputs, string wkpath, string wkservername)
        {
			return MergeInteractiveBranch(branch, inputs, wkpath, wkservername, false);
        }

		public string MergeInteractiveBranch(string branch, string[] inputs, string wkpath, string wkservername, bool bAllSameResolution)
		{
			mBranch = branch;
			return Execute(inputs, wkpath, wkservername, bAllSameResolution);
		}

		public string MergeInteractiveBranchWithExpectedError(string branch, string[] inputs, string wkpath, string wkservername)
		{
			mBranch = branch;
			return ExecuteWithExpectedError(inputs, wkpath, wkservername, false);
		}
        
        public string MergeInteractiveFromCset(long csFrom, string[] inputs, string wkpath, string wkservername, bool bAllSameResolution)
        {
            mCset = csFrom;
			return Execute(inputs, wkpath, wkservername, bAllSameResolution);
        }

		public void SetMergeStrategy(string strategy)
		{
			mStrategy = strategy;
		}

		protected override string GetCommand(string server)
		{
			string command = string.Empty;

            // The placeholders are not in order: {0} is the source, {3} the repository path, {2}
            // the strategy option and {1} the workspace server after -wks.
            if (mBranch != string.Empty)
			    command = string.Format("cm merge {0} {3} --merge --mergetype=forced {2} -wks={1}", 
					mBranch, 
					server,
					GetStrategyOption(),
					mCmPath);


            // A nonzero changeset replaces the branch command built above, so if both are set the
            // merge runs from the changeset.
            if (mCset != 0)
				command = string.Format("cm merge cs:{0} {3} --merge --mergetype=forced {2} -wks={1}", 
					mCset, 
					server,
					GetStrategyOption(),
					mCmPath);

            PNUnit.Framework.PNUnitServices.Get().WriteLine(string.Format("MergeInteractiveBranch going to execute - {0}", command));

			return command;
		}

		string GetStrategyOption()
		{
			// Null and empty both give an empty string, so no strategy flag is added; a value
			// "abc" would give "--strategy=abc".
			if (mStrategy == null || mStrategy == string.Empty)
			{
				return string.Empty;
			}

			return string.Format("--strategy={0}", mStrategy);
		}

		string mBranch = string.Empty;
		string mStrategy = null;
        long mCset = 0;
		
		string mCmPath = string.Empty;
	}
}
