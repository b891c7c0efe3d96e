/*
 * Static front end through which tests run command lines, all sharing one PlasticCommandRunner
 * built with a ConsoleWriterHelper. The top-level methods call RunWithShell, RunWithInput or
 * InteractiveShellRunAndWait and differ only in what they hand back: the exit code, the output
 * text, or an NUnit assertion on the exit code. The nested NoShell class offers similar calls
 * through RunAndWait, RunWithNoShell and Run. TerminateShell stops the process the runner keeps,
 * and ClientConfiguration calls it before each change to the client configuration file.
 */
using System;
using System.Diagnostics;
using System.IO;

using NUnit.Framework;
using PNUnit.Framework;

using Codice.Test.CommandRunner;

namespace Codice.Test
{
    public static class CmdRunner
    {
        private static PlasticCommandRunner mRunner = new PlasticCommandRunner(new ConsoleWriterHelper());
        /// <summary>
        /// Set by the first SetBotWorkingMode call. Later calls return early, so the mode chosen
        /// first cannot be changed.
        /// </summary>
        private static bool bSetBotMode = false;

        public static void SetBotWorkingMode()
        {
            SetBotWorkingMode(false);
        }

        public static void SetBotWorkingMode(bool workWithFileCommunication)
        {
            if (bSetBotMode)
                return;

            // Timeouts are switched off. File communication is switched off too, unless
            // workWithFileCommunication is true.
            mRunner.DontTimeout();
            if (!workWithFileCommunication)
                mRunner.WorkWithoutFileCommunication();

            bSetBotMode = true;
        }

        public static System.Diagnostics.Process GetCmProcess()
        {
            return mRunner.GetCmProcess();
        }

        public static void TerminateShell()
        {
            // Nothing to do when the runner holds no process.
            if(mRunner.GetCmProcess() == null)
                return;
            try
            {
                // Asks the shell to leave by writing "exit" to its standard input. A failure here
                // frees the process and logs the exception.
                mRunner.GetCmProcess().StandardInput.WriteLine("exit");
            }
            catch(Exception ex)
            {
                ProcessWrongShellFinalization(ex);
            }

            // Checked again because the catch above calls FreeCmProcess.
            if(mRunner.GetCmProcess() == null)
                return;
            try
            {
                // Waits up to 2000 ms for the shell to exit and kills it if it is still running,
                // then closes the handle and has the runner free it.
                if (!mRunner.GetCmProcess().WaitForExit(2000))
                    mRunner.GetCmProcess().Kill();
                mRunner.GetCmProcess().Close();
                mRunner.FreeCmProcess();
            }
            catch(Exception ex)
            {
                ProcessWrongShellFinalization(ex);
            }
        }

        public static void ExecuteCommand(string command, string path)
        {
            ExecuteCommandExpectSuccess(command, path, false);
        }

        public static void ExecuteCommandExpectSuccess(string command, string path, bool bSilent)
        {
            int exitCodeExpected = 0;

            string output, error;
            int exitCode = mRunner.RunWithShell(command, path, out output, out error, bSilent);

            // Fails the test on any non-zero exit code. The message lists path, command, output
            // and error, separated by a tab and a newline.
            Assert.AreEqual(exitCodeExpected, exitCode, 
                string.Format("Command failed:{4}Path:[{0}]{4}Command:[{1}]{4}Output:[{2}]{4}Error:[{3}]{4}",
                    path, command, output, error, "\t" + Environment.NewLine));
        }

        public static int ExecuteCommandWithInput(string command, string path, string input)
        {
            string output, error;
            // Returns the exit code without asserting; output and error are discarded.
            return mRunner.RunWithInput(command, path, input, out output, out error, false);
        }

        public static int ExecuteCommandWithResult(string command, string path)
        {
            string output, error;
            return mRunner.RunWithShell(command, path, out output, out error, false);
        }

        public static int ExecuteCommandGetResultOutputAndError(string command,
                                                                string path, out string output, out string error)
        {
            return mRunner.RunWithShell(command, path, out output, out error, false);
        }

        public static string ExecuteCommandWithStringResult(string command, string path)
        {
            string output, error;
            // The exit code and error text are ignored, so a failed command still returns whatever
            // output the runner captured.
            mRunner.RunWithShell(command, path, out output, out error, false);
            return output;
        }

        public static string ExecuteInteractiveShellCommand(
            string command,
            string path,
            params string[] inputs)
        {
            string output, error;

            int result = mRunner.InteractiveShellRunAndWait(command, path, out output, out error, inputs);

            // Interactive commands must exit with 0. The assertion message is the output followed
            // by the error text.
            Assert.AreEqual(0, result, output + error);
            return output;
        }

        public static string ExecuteInteractiveShellCommandExpectError(
            string command,
            string path,
            params string[] inputs)
        {
            string output, error;

            int result = mRunner.InteractiveShellRunAndWait(command, path, out output, out error, inputs);

            // Exit code exactly 1 is required here; 0 or any other code fails the test.
            Assert.AreEqual(1, result, output + error);
            return output;
        }

        public static void SetEnvironmentVariables(System.Collections.Hashtable envVars)
        {
            mRunner.SetEnvironmentVariables(envVars);
        }

        static void ProcessWrongShellFinalization(Exception ex)
        {
            // Frees the runner's process, then logs only when PNUnitServices is ready, so a
            // shutdown outside a test run writes nothing.
            mRunner.FreeCmProcess();

            if (!PNUnitServices.Ready())
                return;

            PNUnitServices.Get().WriteLine(string.Format("!!!!!CmdRunner capturing exception while closing shell {0} {1}",
                ex.Message, ex.StackTrace));
        }

        /// <summary>
        /// Runs commands without the shared shell. ExecuteCommand asserts exit code 0, the others
        /// return the code or the output, and the Silent variant passes true for the silent flag.
        /// </summary>
        public static class NoShell
        {
            public static void ExecuteCommand(string command, string path)
            {
                Assert.IsTrue(mRunner.RunAndWait(command, path) == 0);
            }

            public static int ExecuteCommandWithResult(string command, string path)
            {
                return mRunner.RunAndWait(command, path);
            }

            public static string ExecuteCommandWithStringResult(string command, string path)
            {
                string output, error;
                mRunner.RunWithNoShell(command, path, out output, out error, false);
                return output;
            }

            public static int ExecuteCommandGetResultOutputAndError(
                string command,
                string path,
                out string output,
                out string error)
            {
                return mRunner.RunWithNoShell(command, path, out output, out error, false);
            }

            public static int ExecuteCommandGetResultOutputAndErrorSilent(
                string cmd,
                string workingdir,
                out string output,
                out string error)
            {
                return mRunner.RunWithNoShell(cmd, workingdir, out output, out error, true);
            }

            public static Process Run(string cmd, string workingdir)
            {
                // Hands back the runner's Process object without waiting on it here.
                return mRunner.Run(cmd, workingdir, true);
            }
        }
    }
}
