/*
 * Runs test command lines and reports their exit code, output and error text. A command starting
 * with "cm " either gets rewritten to the executable under the client path and runs as a separate
 * process through BasicCommandRunner, or is sent as one line to a long-lived cm shell process that
 * starts on first use and is kept in mCmdProc. For the shell, ReadOutput waits for the result in a
 * temp output file or on standard output, calling RunWait until a CommandResult marker gives the
 * code. Several Run methods print the command, run it, print the result and then call
 * AfterRunCommand.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using static Codice.Test.CommandRunner.BasicCommandRunner;

namespace Codice.Test.CommandRunner
{
    class PlasticCommandRunner
    {
        /// <summary>
        /// The trailing space means only a standalone cm word followed by arguments matches, so
        /// "cmd /c ..." or a bare "cm" is not treated as a cm command.
        /// </summary>
        public const string CM = "cm ";

        /// <summary>
        /// Static, so every runner and the nested CmExe share it; once any instance calls
        /// WorkWithoutFileCommunication it stays false for all, since nothing here sets it back.
        /// </summary>
        internal static bool USE_FILE_COMMUNICATION = true;

        internal PlasticCommandRunner(IConsoleWriter consoleWriter)
        {
            mConsoleWriter = consoleWriter;
            mCommandPrinter = new CommandPrinter();
        }

        /// <summary>
        /// Only shell-mode cm commands use this: RunWait then never gives up, so a read waits until
        /// a result arrives or, in file mode, until the shell exits.
        /// </summary>
        internal void DontTimeout()
        {
            mbTimeOut = false;
        }

        internal void WorkWithoutFileCommunication()
        {
            USE_FILE_COMMUNICATION = false;
        }

        /// <summary>
        /// The table is passed to each process start and to the cm shell when it is created, so
        /// later changes do not reach a shell that already exists.
        /// </summary>
        internal void SetEnvironmentVariables(Hashtable variables)
        {
            mEnvironmentVariables = variables;
        }

        internal Process GetCmProcess()
        {
            return mCmdProc;
        }

        /// <summary>
        /// Only the reference is dropped; the process is not stopped here, and the next shell-mode
        /// cm command starts a new shell through InitCmdProc.
        /// </summary>
        internal void FreeCmProcess()
        {
            mCmdProc = null;
        }

        /// <summary>
        /// Starts the command and returns its process without waiting for it.
        /// </summary>
        internal Process Run(string cmd,
            string workingdir,
            bool bRedirectStreams)
        {
            if (cmd.StartsWith(CM))
                cmd = CmExe.ReplaceWithPathBasedCmExe(cmd, mConsoleWriter);

            return BasicCommandRunner.Run(
                cmd,
                workingdir,
                bRedirectStreams,
                mConsoleWriter,
                mEnvironmentVariables);
        }

        internal int RunAndWait(string command, string path)
        {
            if (command.StartsWith(CM))
                command = CmExe.ReplaceWithPathBasedCmExe(command, mConsoleWriter);

            return BasicCommandRunner.RunAndWait(
                command, path,
                mConsoleWriter, mCommandPrinter,
                mEnvironmentVariables);
        }

        /// <summary>
        /// Runs the command as a separate process and never through the cm shell. The command is
        /// printed before the cm rewrite, so the log shows the short "cm ..." form. Any exception
        /// goes to CommandException.Handle, and its value is returned as the result.
        /// </summary>
        internal int RunWithInput(
            string command,
            string path,
            string input,
            out string output,
            out string error,
            bool bSilent)
        {
            // Preset so the out values are defined even when an exception skips the run and the
            // catch block returns.
            output = string.Empty;
            error = string.Empty;

            mConsoleWriter.WriteLine(mCommandPrinter.GetCommandToPrint(path, command));

            try
            {
                if (command.StartsWith(CM))
                    command = CmExe.ReplaceWithPathBasedCmExe(command, mConsoleWriter);

                int iCommandResult = BasicCommandRunner.RunAndWaitWithInput(
                    command, path, input, mConsoleWriter, mEnvironmentVariables, out output, out error);

                PrintCommandResult(
                    command,
                    iCommandResult,
                    bSilent,
                    output,
                    error,
                    mConsoleWriter,
                    mCommandPrinter);

                BasicCommandRunner.AfterRunCommand(
                    command, iCommandResult,
                    mConsoleWriter, mCommandPrinter);

                return iCommandResult;
            }
            catch (Exception e)
            {
                return CommandException.Handle(
                    command,
                    path,
                    mConsoleWriter,
                    e);
            }
        }

        /// <summary>
        /// Same flow as RunWithInput, but through RunAndWaitWithShellMode, so a cm command may run
        /// inside the cm shell; the null input file means no --shellinputfile option is sent.
        /// </summary>
        internal int RunWithShell(string command, string path,
            out string output, out string error,
            bool bSilent)
        {
            output = string.Empty;
            error = string.Empty;

            mConsoleWriter.WriteLine(
                mCommandPrinter.GetCommandToPrint(path, command));

            try
            {
                int iCommandResult = RunAndWaitWithShellMode(command, path, null,
                    out output, out error);

                PrintCommandResult(
                    command, iCommandResult, bSilent, output, error,
                    mConsoleWriter, mCommandPrinter);

                BasicCommandRunner.AfterRunCommand(
                    command, iCommandResult,
                    mConsoleWriter, mCommandPrinter);

                return iCommandResult;
            }
            catch (Exception e)
            {
                return CommandException.Handle(
                    command, path,
                    mConsoleWriter, e);
            }
        }

        /// <summary>
        /// Avoids the cm shell by delegating to RunWithInput with a null input, so a cm command
        /// becomes a separate process started from the client path.
        /// </summary>
        internal int RunWithNoShell(string command, string path,
            out string output, out string error,
            bool bSilent)
        {
            return RunWithInput(command, path, null, out output, out error, bSilent);
        }

        /// <summary>
        /// Writes the inputs to a temp file, one per line, and runs the command in shell mode with
        /// that file. The printed form lists the inputs: "cm rm x" with inputs y and n prints "cm
        /// rm x (Inputs: y, n)". Results print as silent, so output shows only on a non-zero exit.
        /// Exceptions are not caught here and reach the caller.
        /// </summary>
        internal int InteractiveShellRunAndWait(
            string cmd,
            string workingdir,
            out string output,
            out string error,
            params string[] inputs)
        {
            // Built before the try, so if writing it throws there is no file to remove; null means
            // there were no inputs.
            string inputFile = GetInputFile(inputs);

            try
            {
                string printcmd = (inputs == null || inputs.Length == 0) ?
                    cmd : string.Format("{0} (Inputs: {1})", cmd, string.Join(", ", inputs));

                mConsoleWriter.WriteLine(
                    mCommandPrinter.GetCommandToPrint(workingdir, printcmd));

                int iCommandResult = RunAndWaitWithShellMode(cmd, workingdir, inputFile,
                    out output, out error);

                PrintCommandResult(cmd, iCommandResult, true, output, error,
                    mConsoleWriter, mCommandPrinter);

                BasicCommandRunner.AfterRunCommand(
                    cmd, iCommandResult,
                    mConsoleWriter, mCommandPrinter);

                return iCommandResult;
            }
            finally
            {
                RemoveInputFile(mConsoleWriter, inputFile);
            }
        }

        /// <summary>
        /// A non-cm command runs unchanged as a separate process; a cm command with shell mode off
        /// is rewritten to the client-path executable and also runs separately; only a cm command
        /// with shell mode on goes to the cm shell. In the separate-process cases inputFile is
        /// handed over as the input argument of RunAndWaitWithInput.
        /// </summary>
        private int RunAndWaitWithShellMode(string cmd, string workingdir, string inputFile,
            out string output, out string error)
        {
            bool bIsCmRun = cmd.StartsWith(CM);
            bool bUseShell = CmExe.UseShell(mConsoleWriter);

            if (bIsCmRun && !bUseShell)
                cmd = CmExe.ReplaceWithPathBasedCmExe(cmd, mConsoleWriter);

            if (!bIsCmRun || !bUseShell)
                return BasicCommandRunner.RunAndWaitWithInput(
                    cmd, workingdir, inputFile, mConsoleWriter,
                    mEnvironmentVariables, out output, out error);

            // mCmdProc goes by ref so Execute can create the shell on first use and keep it on
            // this instance for later commands.
            return CmExe.RunAndWait(
                cmd, workingdir, inputFile,
                mConsoleWriter, mCommandPrinter,
                mEnvironmentVariables, mbTimeOut, ref mCmdProc,
                out output, out error);
        }

        /// <summary>
        /// Failures are only logged, so a failed delete cannot replace the command result or an
        /// exception already passing through the caller's finally block.
        /// </summary>
        static void RemoveInputFile(IConsoleWriter consoleWriter, string inputFile)
        {
            try
            {
                if (string.IsNullOrEmpty(inputFile))
                    return;

                if (!File.Exists(inputFile))
                    return;

                File.Delete(inputFile);
            }
            catch (Exception ex)
            {
                consoleWriter.WriteLine(
                    "ERROR when trying to delete the command input file: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Picks a random name in the temp directory and draws a new one while a file of that name
        /// exists; the writer is closed in the finally block so the file is complete and released
        /// before it is used.
        /// </summary>
        string GetInputFile(string[] inputs)
        {
            if (inputs == null || inputs.Length == 0)
                return null;

            string filename =
                Path.Combine(
                    Path.GetTempPath(),
                    string.Format("pnunit-input-{0}", Guid.NewGuid()));

            while (File.Exists(filename))
            {
                mConsoleWriter.WriteLine(
                    string.Format("Input file {0} fucking exists, trying again",
                        filename));

                filename =
                    Path.Combine(
                        Path.GetTempPath(),
                        string.Format("pnunit-input-{0}", Guid.NewGuid()));
            }

            StreamWriter writer = new StreamWriter(filename);

            try
            {
                foreach (string input in inputs)
                {
                    writer.WriteLine(input);
                }

                writer.Flush();
            }
            finally
            {
                writer.Close();
            }

            return filename;
        }

        /// <summary>
        /// With bSilent false the output is always printed, plus the error on a non-zero exit; with
        /// bSilent true nothing is printed on exit code 0, otherwise output then error. Example:
        /// silent with code 2 prints both; not silent with code 0 prints output only.
        /// </summary>
        static void PrintCommandResult(
            string command,
            int result,
            bool bSilent,
            string output,
            string error,
            IConsoleWriter consoleWriter,
            CommandPrinter commandPrinter)
        {
            if (!bSilent)
                consoleWriter.WriteLine(output);

            if (result == 0)
                return;

            if (bSilent)
                consoleWriter.WriteLine(output);

            consoleWriter.WriteLine(error);
        }

        static class CmExe
        {
            /// <summary>
            /// Shell mode is the default; only the exact, case-sensitive user value "false" turns
            /// it off, while a missing, empty or other value, or services that are not ready, keep
            /// it on.
            /// </summary>
            internal static bool UseShell(
                IConsoleWriter consoleWriter)
            {
                string strUserValue = null;

                if (PNUnit.Framework.PNUnitServices.Ready())
                    strUserValue =
                        PNUnit.Framework.PNUnitServices.Get().GetUserValue(
                            "shell_cm");

                bool bUseShell = true;

                if (strUserValue != null)
                    if (strUserValue != string.Empty)
                        if (strUserValue == "false")
                        {
                            consoleWriter.WriteLine(
                                "****** cm running on NON shell mode");
                            bUseShell = false;
                        }

                return bUseShell;
            }

            internal static int RunAndWait(
                string cmd,
                string workingdir,
                string inputFile,
                IConsoleWriter consoleWriter,
                CommandPrinter commandPrinter,
                Hashtable envVars,
                bool bTimeOut,
                ref Process cmProc,
                out string output,
                out string error)
            {
                // Made absolute because the reused shell keeps the directory it was started in, so
                // a relative -path would resolve against that directory instead.
                workingdir = Path.GetFullPath(workingdir);

                string outputfile = Execute(
                    cmd,
                    workingdir,
                    inputFile,
                    consoleWriter, commandPrinter,
                    envVars, bTimeOut, ref cmProc);

                output = string.Empty;

                // In file mode the result comes from the file named by Execute, read line by line
                // on Windows and reread whole elsewhere; otherwise it comes from the shell's
                // standard output.
                if (USE_FILE_COMMUNICATION)
                {
                    if (PlatformIdentifier.IsWindows())
                    {
                        return ReadOutput.ReadFileOutputWindows(cmProc, outputfile, bTimeOut, consoleWriter,
                            out output, out error);
                    }

                    return ReadOutput.ReadFileOutputUnix(cmProc, outputfile, bTimeOut, consoleWriter,
                        out output, out error);
                }

                return ReadOutput.ReadStdOutput(cmProc, bTimeOut, consoleWriter,
                    out output, out error);
            }

            /// <summary>
            /// Joins the client path with "cm " and keeps the rest of the command: client path
            /// C:\client and "cm status" give C:\client\cm status. With an empty client path
            /// Path.Combine returns "cm ", so the command is unchanged.
            /// </summary>
            internal static string ReplaceWithPathBasedCmExe(
                string cmd,
                IConsoleWriter consoleWriter)
            {
                string clientPath = PlasticCmPath.Get();

                consoleWriter.WriteLine(
                    string.Format("Using clientpath [{0}]", clientPath));

                return Path.Combine(clientPath, CM) + cmd.Remove(0, CM.Length);
            }

            /// <summary>
            /// Sends one command to the cm shell. The executable is dropped, and the arguments are
            /// written to the shell's input with -path, the optional --shellinputfile and, in file
            /// mode, --shelloutputfile and --stack. Example: "cm status --all" in C:\wk with no
            /// inputs sends " status --all -path="C:\wk"
            /// --shelloutputfile="&lt;temp&gt;\pnunit-output-&lt;guid&gt;" --stack ". Returns the
            /// output file path in file mode, otherwise empty.
            /// </summary>
            static string Execute(
                string cmd,
                string workingdir,
                string inputFile,
                IConsoleWriter consoleWriter,
                CommandPrinter commandPrinter,
                Hashtable envVars,
                bool bTimeOut,
                ref Process cmProc)
            {
                if (cmProc == null)
                    cmProc = InitCmdProc(workingdir, consoleWriter, envVars);

                string command = string.Empty;

                ProcessSplitter splitter = new ProcessSplitter(consoleWriter);

                splitter.Split(cmd);

                string args = splitter.Arguments;

                string strInputFile = string.IsNullOrEmpty(inputFile) ?
                    string.Empty : string.Format("--shellinputfile=\"{0}\"", inputFile);

                if (USE_FILE_COMMUNICATION)
                {
                    // Throws if the shell has exited, so no command is written to a dead process.
                    CheckForCmReady(cmProc);
                    string strOutputFile =
                        CmCommunicationFile.GetOutputFile();

                    command =
                    String.Format("{0} -path=\"{1}\" --shelloutputfile=\"{2}\" --stack {3}",
                        args, workingdir, strOutputFile,
                        strInputFile);

                    cmProc.StandardInput.WriteLine(command);
                    return strOutputFile;
                }

                CheckForCmReady(cmProc);
                command = String.Format("{0} -path=\"{1}\" {2}",
                    args, workingdir, strInputFile);
                cmProc.StandardInput.WriteLine(command);

                return string.Empty;
            }

            /// <summary>
            /// Returns at once while the process runs, and throws if it has exited. If HasExited
            /// itself throws InvalidOperationException, which Process does when no process is
            /// associated with it, it logs, sleeps three seconds and returns without checking
            /// again. The exception thrown here is not an InvalidOperationException, so this catch
            /// does not swallow it.
            /// </summary>
            static void CheckForCmReady(Process cmProc)
            {
                // make sure the process is ready
                try
                {
                    if (!cmProc.HasExited)
                        return; // fine! it's ready

                    throw new Exception("The process should be running! Abort.");
                }
                catch (InvalidOperationException) //Ok! It can not be exited yet
                {
                    PNUnit.Framework.PNUnitServices.Get().WriteLine("The process is not ready yet; waiting ...");

                    Thread.Sleep(3000);
                }
            }

            /// <summary>
            /// Builds the shell launch line from the configured template, filling [GENDATESTAMP]
            /// with the local time and [CLIENTPATH] with the client path, which may arrive quoted;
            /// when the client path is empty, that placeholder stays in the line.
            /// </summary>
            static string GetShellCmdExec(IConsoleWriter consoleWriter)
            {
                string retCmd =
                    LaunchCommand.Get().GetCmShellCommand();

                retCmd = retCmd.Replace("[GENDATESTAMP]",
                    DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss"));

                string clientPath = PlasticCmPath.Get();

                if (clientPath != string.Empty)
                {
                    consoleWriter.WriteLine(
                        string.Format("Using clientpath [{0}]", clientPath));

                    retCmd = retCmd.Replace("[CLIENTPATH]", clientPath);
                }

                consoleWriter.WriteLine(
                    string.Format("Using shellcmd [{0}]", retCmd));

                return retCmd;
            }

            static Process InitCmdProc(
                string workingdir,
                IConsoleWriter consoleWriter,
                Hashtable envVars)
            {
                string shellCmd = GetShellCmdExec(consoleWriter);

                return DoInitCmdProc(shellCmd, workingdir, consoleWriter, envVars);
            }

            /// <summary>
            /// Starts the shell with redirected streams, then reads and echoes its startup lines
            /// until the banner tested below appears, so later reads of standard output begin after
            /// it. Throws if the output ends first, which means the shell quit during startup.
            /// </summary>
            static Process DoInitCmdProc(
                string shellCmd,
                string workingdir,
                IConsoleWriter consoleWriter,
                Hashtable envVars)
            {
                Process cmdProc = BasicCommandRunner.Run(
                    shellCmd,
                    workingdir,
                    true, consoleWriter, envVars);

                // empty the std output.
                if (cmdProc.StandardOutput == null)
                    return cmdProc;

                string strLine;

                do
                {
                    strLine = cmdProc.StandardOutput.ReadLine();

                    if (strLine == null)
                        throw new Exception("The cm shell ended before it started");

                    consoleWriter.WriteLine(strLine);
                }
                while (strLine.IndexOf("Plastic SCM shell")
                    < 0);

                return cmdProc;
            }
        }

        /// <summary>
        /// Gives a new unique temp path for each command; no file is created here.
        /// </summary>
        static class CmCommunicationFile
        {
            internal static string GetOutputFile()
            {
                return
                    Path.Combine(Path.GetTempPath(),
                        string.Format("pnunit-output-{0}",
                            Guid.NewGuid().ToString()));
            }
        }

        internal static class ReadOutput
        {
            /// <summary>
            /// End-of-output marker, followed by one separator character and the exit code, as in
            /// "CommandResult 0".
            /// </summary>
            const string COMMAND_RESULT = "CommandResult";

            /// <summary>
            /// Reads standard output one line at a time until a line holds the result marker. Each
            /// read runs asynchronously through the delegate, so this thread can keep calling
            /// RunWait, which may end the wait with a non-zero result and an error text. The output
            /// is every line joined by \n, plus any text before the marker on the last line.
            /// </summary>
            internal static int ReadStdOutput(
                Process proc,
                bool bTimeOut,
                IConsoleWriter consoleWriter,
                out string output,
                out string error)
            {
                ReadAsync readOutput = new ReadAsync(ReadALine);

                bool isLast = false;

                output = string.Empty;
                error = string.Empty;

                StringBuilder builder = new StringBuilder();

                int commandResult = 1;

                while (!isLast)
                {
                    IAsyncResult asyncRes = readOutput.BeginInvoke(proc.StandardOutput, null, null);

                    // These restart for every line, so RunWait's limits apply to the gap between
                    // lines, not to the whole command.
                    int initTimeWait = Environment.TickCount;
                    double lastSeconds = TotalProcessorTime.Get(proc);
                    int lastElapsed = Environment.TickCount;

                    while (!asyncRes.IsCompleted)
                    {
                        commandResult = RunWait(proc, initTimeWait, bTimeOut,
                            consoleWriter, ref lastElapsed, ref lastSeconds,
                            out error);

                        if (commandResult != 0)
                            return commandResult;
                    }

                    string strLine = readOutput.EndInvoke(asyncRes);

                    AppendLineToBuilder(builder, strLine);

                    if (!OutputLine.IsLastLine(strLine))
                        continue;

                    commandResult = OutputLine.GetCommandResultFromLastLine(strLine);

                    isLast = true;
                }

                output = builder.ToString();
                return commandResult;
            }

            /// <summary>
            /// Each call sleeps 10 ms, then returns 0 to keep waiting or 1 with an error text to
            /// give up; with timeouts off it always returns 0. Every spin time it logs and, if the
            /// process's CPU time equals the last sample, writes an empty line to its input. Past
            /// the max wait time it gives up if the CPU time has not moved since the last sample
            /// or, when that sample was -1, only after the overall limit; then it resamples.
            /// </summary>
            private static int RunWait(
                Process proc,
                int initWait,
                bool bTimeOut,
                IConsoleWriter consoleWriter,
                ref int lastElapsed,
                ref double totSeconds,
                out string error)
            {
                Thread.Sleep(10);

                error = string.Empty;

                if (!bTimeOut)
                {
                    return 0;
                }

                double cur = TotalProcessorTime.Get(proc);

                // Measured from the start of the wait. With the default limits of 10000, 1800000
                // and 3600000 ms, an idle shell whose CPU time can be read gets an empty line at
                // about 10 s and is abandoned at about 30 minutes.
                long iWaitingTime = Environment.TickCount - initWait;

                if (Environment.TickCount - lastElapsed > UserValue.GetSpinTime())
                {
                    consoleWriter.WriteLine(
                        string.Format("RunAndWait spinning. Time {0}. Proc time {1}",
                        Environment.TickCount - initWait, cur));

                    lastElapsed = Environment.TickCount;

                    // If no work has been done, go ahead and do
                    // something.

                    if (cur == totSeconds)
                    {
                        consoleWriter.WriteLine("Sending an enter to move things a little bit");
                        proc.StandardInput.WriteLine("");
                    }
                }

                if (iWaitingTime > UserValue.GetMaxWaitTime())
                {
                    // -1 means the CPU time could not be read, so the idle test is skipped and
                    // only the overall limit can end the wait.
                    if (totSeconds == -1)
                    {
                        if (iWaitingTime > UserValue.GetMaxWaitTimeAll())
                        {
                            consoleWriter.WriteLine(
                                "Too much time waiting for comand result");

                            error = "Too much time waiting to command result";

                            return 1;
                        }

                        Thread.Sleep(10);
                    }
                    else
                    {
                        if (cur == totSeconds)
                        {
                            consoleWriter.WriteLine(
                                "Too much time waiting to read");

                            error = "Too much time waiting to read... FED UP!";

                            return 1;
                        }
                    }

                    // Resampled only after the max wait time, so earlier spin checks compare
                    // against the sample taken when the wait began.
                    totSeconds = TotalProcessorTime.Get(proc);
                }

                return 0;
            }

            /// <summary>
            /// A normal line is appended with \n; the marker line adds only the text before the
            /// marker and no newline. Example: "done CommandResult 0" adds "done ", and
            /// "CommandResult 0" adds nothing.
            /// </summary>
            private static void AppendLineToBuilder(
                StringBuilder builder,
                string line)
            {
                if (OutputLine.IsLastLine(line))
                {
                    builder.Append(OutputLine.GetOutputTextFromLastLine(line));
                }
                else
                {
                    builder.Append(line);
                    builder.Append("\n");
                }
            }

            private static string ReadALine(StreamReader reader)
            {
                return reader.ReadLine();
            }

            /// <summary>
            /// Rereads the whole file on each poll until its content holds the marker or the shell
            /// exits, then splits at the last marker. Example: "ok\nCommandResult 3" gives output
            /// "ok\n" and result 3. A missing marker or a non-numeric code gives 1, and deletion of
            /// the file is attempted on every path.
            /// </summary>
            internal static int ReadFileOutputUnix(Process proc,
                string outputfile, bool bTimeOut,
                IConsoleWriter consoleWriter,
                out string output, out string error)
            {
                int iCommandResult = 1;

                output = string.Empty;
                error = string.Empty;

                try
                {
                    int initTimeToWait = Environment.TickCount;
                    double lastSeconds = TotalProcessorTime.Get(proc);
                    int lastElapsed = Environment.TickCount;

                    // ReadFileContent leaves output holding the last content it read, so if the
                    // shell exits first the marker search below still checks that text.
                    while (!FileOp.ReadFileContent(outputfile, ref output)
                        && !proc.HasExited)
                    {
                        iCommandResult = RunWait(proc, initTimeToWait, bTimeOut,
                            consoleWriter, ref lastElapsed, ref lastSeconds,
                            out error);

                        if (iCommandResult != 0)
                            return iCommandResult;
                    }

                    int iCommandPos = output.LastIndexOf(COMMAND_RESULT);

                    if (iCommandPos < 0)
                        return 1;

                    string strRetCommand =
                        output.Substring(iCommandPos + COMMAND_RESULT.Length + 1);

                    output = output.Substring(0, iCommandPos);

                    try
                    {
                        return Convert.ToInt32(strRetCommand);
                    }
                    catch
                    {
                        return 1;
                    }
                }
                finally
                {
                    RemoveOutputFile(consoleWriter, outputfile);
                }
            }

            /// <summary>
            /// Waits until the output file exists and can be opened, then reads the lines present
            /// at that moment up to the marker line and returns its code with the joined output. If
            /// the shell exits before the file opens, or no marker line comes before the end, it
            /// returns 1; the reader is closed and the file deleted in the finally block.
            /// </summary>
            internal static int ReadFileOutputWindows(Process proc,
                string outputfile, bool bTimeOut,
                IConsoleWriter consoleWriter,
                out string output, out string error)
            {
                int iCommandResult = 1;

                output = string.Empty;
                error = string.Empty;

                StreamReader reader = null;

                try
                {
                    int initTimeToWait = Environment.TickCount;
                    double lastSeconds = TotalProcessorTime.Get(proc);
                    int lastElapsed = Environment.TickCount;

                    while (!FileOp.TryToOpenFile(outputfile, ref reader)
                        && !proc.HasExited)
                    {
                        iCommandResult = RunWait(proc, initTimeToWait, bTimeOut,
                            consoleWriter, ref lastElapsed, ref lastSeconds,
                            out error);

                        if (iCommandResult != 0)
                            return iCommandResult;
                    }

                    if (reader == null)
                        return 1;

                    StringBuilder builder = new StringBuilder();

                    string strLine;
                    while ((strLine = reader.ReadLine()) != null)
                    {
                        AppendLineToBuilder(builder, strLine);

                        //ok! Last line
                        if (!OutputLine.IsLastLine(strLine))
                            continue;

                        int commandResult = OutputLine.GetCommandResultFromLastLine(strLine);
                        output = builder.ToString();
                        return commandResult;
                    }

                    return 1;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();

                    RemoveOutputFile(consoleWriter, outputfile);
                }
            }

            static void RemoveOutputFile(
                IConsoleWriter consoleWriter,
                string outputfile)
            {
                try
                {
                    if (File.Exists(outputfile))
                        File.Delete(outputfile);
                }
                catch (Exception ex)
                {
                    consoleWriter.WriteLine(
                        "ERROR when trying to delete the command output file: " +
                        ex.Message);
                }
            }

            /// <summary>
            /// Wait limits in milliseconds: 10 seconds between spin checks, 30 minutes before idle
            /// checks begin, and 60 minutes overall when CPU time is unknown; each can be
            /// overridden by a user value under its key.
            /// </summary>
            static class UserValue
            {
                const int SPIN_TIME = 10000;
                const int MAX_WAIT_TIME = 1800000;
                const int MAX_WAIT_TIME_ALL = 3600000;

                internal static int GetSpinTime()
                {
                    return GetValue("spin_time", SPIN_TIME);
                }

                internal static int GetMaxWaitTime()
                {
                    return GetValue("max_wait_time", MAX_WAIT_TIME);
                }

                internal static int GetMaxWaitTimeAll()
                {
                    return GetValue("max_wait_time_all", MAX_WAIT_TIME_ALL);
                }

                /// <summary>
                /// Falls back to the default when services are not ready or the value is missing,
                /// empty, not an integer or negative; zero is accepted. Example: "abc" and "-5"
                /// give the default, "0" gives 0.
                /// </summary>
                static int GetValue(string key, int defaultValue)
                {
                    if (!PNUnit.Framework.PNUnitServices.Ready())
                        return defaultValue;

                    string strUserValue =
                        PNUnit.Framework.PNUnitServices.Get().GetUserValue(key);

                    if (strUserValue == null)
                        return defaultValue;

                    if (strUserValue == string.Empty)
                        return defaultValue;

                    try
                    {
                        int value = int.Parse(strUserValue);

                        if (value < 0)
                            return defaultValue;

                        return value;
                    }
                    catch
                    {
                        return defaultValue;
                    }
                }
            }

            static class OutputLine
            {
                internal static bool IsLastLine(string line)
                {
                    // Requires the space after the marker, so the word without a following space
                    // is treated as ordinary output.
                    return line.Contains("CommandResult ");
                }

                internal static string GetOutputTextFromLastLine(string line)
                {
                    if (!HasOutput(line))
                        return string.Empty;

                    int commandPos = line.IndexOf(COMMAND_RESULT);
                    return line.Remove(commandPos);
                }

                /// <summary>
                /// Parses what follows the marker and one separator character: "CommandResult 0"
                /// gives 0. A non-numeric remainder makes Convert.ToInt32 throw to the caller.
                /// </summary>
                internal static int GetCommandResultFromLastLine(string line)
                {
                    int commandPos = line.IndexOf(COMMAND_RESULT);
                    string value = line.Substring(commandPos + COMMAND_RESULT.Length + 1);
                    int commandResult = Convert.ToInt32(value);

                    return commandResult;
                }

                static bool HasOutput(string line)
                {
                    return !line.StartsWith(COMMAND_RESULT);
                }
            }

            static class FileOp
            {
                /// <summary>
                /// True once the file exists and can be opened and peeked; the open reader comes
                /// back through the ref parameter, and the caller must close it.
                /// </summary>
                internal static bool TryToOpenFile(string filename, ref StreamReader streamReader)
                {
                    if (!File.Exists(filename))
                        return false;

                    try
                    {
                        streamReader = new StreamReader(filename);
                        streamReader.Peek();
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                /// <summary>
                /// True only when the content holds the marker, but output is set to whatever was
                /// read even when it returns false; errors while opening or reading return false.
                /// </summary>
                internal static bool ReadFileContent(string filename, ref string output)
                {
                    if (!File.Exists(filename))
                        return false;

                    StreamReader reader = null;

                    try
                    {
                        reader = new StreamReader(filename);

                        output = reader.ReadToEnd();

                        if (output.LastIndexOf(COMMAND_RESULT) < 0)
                            return false;

                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
            }

            static class TotalProcessorTime
            {
                /// <summary>
                /// -1 when reading the CPU time throws; RunWait treats -1 as unknown.
                /// </summary>
                internal static double Get(Process proc)
                {
                    try
                    {
                        return proc.TotalProcessorTime.TotalSeconds;

                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
            }

            /// <summary>
            /// Matches ReadALine so a read can start with BeginInvoke and finish with EndInvoke.
            /// </summary>
            delegate string ReadAsync(StreamReader reader);
        }

        /// <summary>
        /// The cm shell, created lazily by CmExe.Execute and reused for each shell-mode cm command
        /// of this runner until FreeCmProcess drops it.
        /// </summary>
        Process mCmdProc;

        IConsoleWriter mConsoleWriter;
        CommandPrinter mCommandPrinter;
        Hashtable mEnvironmentVariables;

        protected bool mbTimeOut = true;
    }
}
