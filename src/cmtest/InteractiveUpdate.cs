/*
 * Runs an interactive workspace update, remembering the workspace path so GetCommand can put it in
 * the command line, with the server name passed as the -wks option.
 */
namespace cmtest
{
    public class InteractiveUpdate : InteractiveCommand
    {
        public string Update(string[] inputs, string wkpath, string wkservername)
        {
			// This has to be stored before Execute, because Execute calls GetCommand to build the
			// command.
			mWkPath = wkpath;
            return Execute(inputs, wkpath, wkservername, false);
        }

		public string UpdateWithExpectedError(string[] inputs, string wkpath, string wkservername)
		{
			mWkPath = wkpath;
			return ExecuteWithExpectedError(inputs, wkpath, wkservername, false);
		}

        protected override string GetCommand(string server)
        {
            string command = string.Format("cm update {0} -wks={1}", mWkPath, server);

            PNUnit.Framework.PNUnitServices.Get().WriteLine(string.Format("UpdateInteractive going to execute - {0}", command));

            return command;
        }

        string mWkPath = string.Empty;
    }
}
