/*
 * Runs commands for tests through one long-lived Java command-line shell process. JcmRunner builds
 * the java command line from the workspace base path and hands each command to the nested
 * JcmCmdRunner. That runner starts the shell on the first command, waits for its start banner, and
 * then writes each command to the shell's standard input. Results come back either through a
 * temporary file made for each command or through standard output, chosen by a shared switch on
 * PlasticCommandRunner. The process stays alive between commands, so Terminate has to be called at
 * the end to send exit and wait for the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Codice.Test.CommandRunner
{
    public class JcmRunner
    {
        /// <summary>
        /// Owns the shell process in mCmdProc, which is null until the first RunAndWait and null
        /// again after Terminate.
        /// </summary>
        internal class JcmCmdRunner
        {
            internal delegate string ReadAsync(StreamReader reader);

            public JcmCmdRunner(
                string jcmExec,
                string wkServerName,
                BasicCommandRunner.IConsoleWriter consoleWriter)
            {
                mConsoleWriter = consoleWriter;
                mCommandPrinter = new CommandPrinter();

                mJcmExec = jcmExec;
                mWkServerName = wkServerName;

                // The temporary folder is created up front so that every later command can write
                // its output file there.
                InitJcmTmpFolder();
            }

            internal int RunAndWait(
                string cmd,
                string workingdir,
                out string output,
                out string error)
            {
                if (mCmdProc == null)
                {
                    // The shell starts only once, in the working directory of the first command;
                    // later commands run in that same process whatever workingdir they pass.
                    mCmdProc = InitCmdProc(workingdir, mWkServerName);
                }

                string outputFile = string.Empty;
                if (PlasticCommandRunner.USE_FILE_COMMUNICATION)
                {
                    // Each command gets its own output file named after the current tick count,
                    // and the appended option tells the shell to write its result into that file.
                    outputFile = Path.Combine(mTmpFolder,
                        string.Format("pnunit-output-{0}.txt", Environment.TickCount));
                    cmd = string.Format("{0} --shelloutputfile=\"{1}\"", cmd, outputFile);
                }

                SendCommand(cmd);

                output = "";
                int retValue = 0;

                // The file reader differs by platform; each reader is given the live process and
                // produces the output and error text along with the value returned to the caller.
                if (PlasticCommandRunner.USE_FILE_COMMUNICATION)
                {
                    if (PlatformIdentifier.IsWindows())
                        retValue = PlasticCommandRunner.ReadOutput.ReadFileOutputWindows(
                            mCmdProc, outputFile, true, mConsoleWriter, out output, out error);
                    else
                        retValue = PlasticCommandRunner.ReadOutput.ReadFileOutputUnix(
                            mCmdProc, outputFile, true, mConsoleWriter, out output, out error);
                }
                else
                {
                    retValue = PlasticCommandRunner.ReadOutput.ReadStdOutput(
                            mCmdProc, true, mConsoleWriter, out output, out error);
                }

                return retValue;
            }

            void InitJcmTmpFolder()
            {
                // The folder sits next to the running test assembly; an existing folder is reused
                // as it is.
                mTmpFolder = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    JCM_TMP_FOLDER_NAME);

                if (Directory.Exists(mTmpFolder))
                    return;

                Directory.CreateDirectory(mTmpFolder);
            }

            internal void Terminate()
            {
                if (mCmdProc == null)
                    return;

                try
                {
                    // Asking the shell to exit is what lets WaitForExit below return; a failure to
                    // write is logged instead of thrown.
                    mCmdProc.StandardInput.WriteLine("exit");
                }
                catch (Exception e)
                {
                    Console.WriteLine(
                        "!!!!!JavaJcmRunner capturing exception while closing shell. {0} {1}",
                        e.Message, e.StackTrace);
                }


                if (mCmdProc == null)
                    return;

                mCmdProc.WaitForExit();
                mCmdProc.Close();

                // Clearing the field means a later RunAndWait starts a fresh shell.
                mCmdProc = null;
            }

            void SendCommand(string cmd)
            {
                // Buffered standard output left over from earlier commands is dropped so that it
                // is not read as this command's result.
                mCmdProc.StandardOutput.DiscardBufferedData();

                mConsoleWriter.WriteLine(
                    string.Format("{0} {1}", JCM_SHELL_PROMPT, cmd));

                mCmdProc.StandardInput.WriteLine(cmd);
                mCmdProc.StandardInput.Flush();
            }

            Process InitCmdProc(
                string workingdir,
                string wkServerName)
            {
                // The workspace-server option is added only when a name is given; otherwise the
                // last placeholder in the command is left empty.
                string wkserverArg = string.IsNullOrEmpty(wkServerName) ?
                    string.Empty : string.Format("-wks={0}", wkServerName);

                string cmd = string.Format(
                    "{0} --shell --clientpath={1} {2}",
                    mJcmExec, PlasticCmPath.Get(),
                    wkserverArg);

                mConsoleWriter.WriteLine(string.Format(
                    "{0} {1}", workingdir, cmd));

                Process conn = BasicCommandRunner.Run(cmd, workingdir,
                    true, mConsoleWriter, null);

                string line;
                // Reads and echoes startup lines until one contains the start banner, so the first
                // command is sent only after the shell reports it has started.
                do
                {
                    line = conn.StandardOutput.ReadLine();
                    if (line == null)
                        throw new Exception("The java shell ended before it started");
                    mConsoleWriter.WriteLine(line);
                }
                while (line.IndexOf(JCM_SHELL_STARTED) < 0);

                return conn;
            }

            Process mCmdProc = null;

            string mJcmExec = null;
            string mWkServerName = string.Empty;

            const string JCM_SHELL_PROMPT = "java_cm_shell>";
            const string JCM_SHELL_STARTED = "Plastic SCM java shell";
            const string JCM_TMP_FOLDER_NAME = "jcm_tmp";

            string mTmpFolder;

            CommandPrinter mCommandPrinter;
            BasicCommandRunner.IConsoleWriter mConsoleWriter;
        }

        public JcmRunner(
                string wkBasePath,
                string wkPath,
                string wkServerName)
        {
            mWorkingDir = Path.GetFullPath(wkPath);
            mJcmExec = GetExecutableJCM(wkBasePath);
            mRunner = new JcmCmdRunner(mJcmExec, wkServerName,
                new ConsoleWriterHelper());
        }

        /// <summary>
        /// For example, a base path of /ws/base gives a jar path of /ws plus the jar file name,
        /// which is then placed into the classpath template.
        /// </summary>
        string GetExecutableJCM(string wkbasepath)
        {
            string jcmpath = Path.Combine(
                Directory.GetParent(wkbasepath).FullName,
                JCM_JARFILE);

            string executableJCM = string.Format(JCM_EXECUTABLE, jcmpath);
            return executableJCM;
        }

        public void ExecuteCommand(string command)
        {
            string output;
            string error;

            int retValue = InternalExecuteCommand(command, true, out output, out error);

            // Fails the test when the return value is not zero and uses the command output as the
            // failure message.
            NUnit.Framework.Assert.AreEqual(0, retValue, output);
        }

        public string ExecuteCommandWithStringResult(string command)
        {
            string output;
            string error;

            // The return value is ignored here, so callers get the output even when the command
            // fails.
            InternalExecuteCommand(command, true, out output, out error);

            return output;
        }

        int InternalExecuteCommand(
                string command,
                bool bUseJcmShell,
                out string output,
                out string error)
        {
            // Both public callers pass true; the false branch would run a separate java process
            // for each command instead of using the shared shell.
            if (!bUseJcmShell)
            {
                return CmdRunner.NoShell.ExecuteCommandGetResultOutputAndError(
                    string.Format("{0} {1}", mJcmExec, command),
                    mWorkingDir,
                    out output,
                    out error);
            }

            return mRunner.RunAndWait(command, mWorkingDir, out output, out error);
        }

        public void Terminate()
        {
            // A second call reaches the inner runner, which returns at once because it has already
            // cleared its process.
            if (mRunner == null)
                return;

            mRunner.Terminate();
        }

        JcmCmdRunner mRunner;

        string mJcmExec;
        string mWorkingDir;

        static string JCM_EXECUTABLE = "java -classpath {0} com.codicesoftware.plastic.test.Jcm";
        static string JCM_JARFILE = "com.codicesoftware.plastic.test.jar";
    }
}
