/*
 * Runs cm command lines against one workspace. Each public method formats the command template
 * with its arguments, appends a -wks option naming the server given at construction, and passes
 * the result to CmdRunner with the stored workspace path. The four entry points build the same
 * command. They differ only in the CmdRunner call used, and so in whether nothing, an exit code,
 * the output text, or a run fed with input comes back.
 */
namespace Codice.Test {
    public class CmExecutor {
        public string WkPath {
            get { return mPlasticWkPath; }
        }

        public string Server {
            get { return mWkServerName; }
        }

        public CmExecutor(string plasticWkPath, string wkServerName) {
            mPlasticWkPath = plasticWkPath;
            mWkServerName = wkServerName;
        }

        public void Execute(string command, params object[] args) {
            string cmdToExec = GetCommandToExecute(command, args);
            CmdRunner.ExecuteCommand(cmdToExec, mPlasticWkPath);
        }

        public int ExecuteResult(string command, params object[] args) {
            string cmdToExec = GetCommandToExecute(command, args);
            return CmdRunner.ExecuteCommandWithResult(cmdToExec, mPlasticWkPath);
        }

        public string ExecuteStringResult(string command, params object[] args) {
            string cmdToExec = GetCommandToExecute(command, args);
            return CmdRunner.ExecuteCommandWithStringResult(cmdToExec, mPlasticWkPath);
        }

        public int ExecuteInput(string input, string command, params object[] args) {
            string cmdToExec = GetCommandToExecute(command, args);
            return CmdRunner.ExecuteCommandWithInput(cmdToExec, mPlasticWkPath, input);
        }

        /// <summary>
        /// Example: command "cm ls {0}" with argument "x" and server "srv" gives "cm ls x
        /// -wks=srv". string.Format runs even when there are no arguments, so literal braces in a
        /// command must be doubled.
        /// </summary>
        string GetCommandToExecute(string command, params object[] args) {
            string wkParam = string.Format(" -wks={0}", mWkServerName);

            string cmd = string.Format(command, args);

            string cmdToExec =  cmd + wkParam;

            return cmdToExec;
        }

        private string mPlasticWkPath;

        private string mWkServerName;
    }
}
