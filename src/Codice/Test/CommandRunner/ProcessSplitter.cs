/*
 * Splits a command into Executable and Arguments, treating a leading double-quoted segment as the
 * executable path; Arguments keep their leading space and pass through Quotations.QuoteWithBlanks.
 */
using static Codice.Test.CommandRunner.BasicCommandRunner;

namespace Codice.Test.CommandRunner
{
    class ProcessSplitter
    {
        internal string Executable;
        internal string Arguments;

        internal ProcessSplitter(IConsoleWriter writer)
        {
            mConsoleWriter = writer;
        }

        internal void Split(string cmd)
        {
            cmd = cmd.Trim();

            if (cmd.IndexOf('"') == 0)
            {
                PathWithBlanksSplit(cmd);
                return;
            }

            RegularSplit(cmd);
        }

        void RegularSplit(string cmd)
        {
            // Only the first space-separated token is the executable; the rest of the original
            // string, leading space included, becomes the arguments.
            string[] exeAndArgsSplit = cmd.Split(' ');

            Executable = exeAndArgsSplit[0];
            Arguments = Quotations.QuoteWithBlanks(
                cmd.Substring(exeAndArgsSplit[0].Length));
        }

        /// <summary>
        /// Example: "C:\a b\cm" status gives Executable C:\a b\cm and Arguments " status". In "C:\a
        /// b"\cm status, text follows the closing quote directly, so the rest is split normally and
        /// its first token appended, again giving C:\a b\cm. Without a closing quote the whole
        /// command is split normally.
        /// </summary>
        void PathWithBlanksSplit(string cmd)
        {
            WriteLine(
                string.Format("Found a path with \", splitting [{0}]", cmd));

            int iSecondQuot = cmd.IndexOf('"', 1);

            if (iSecondQuot <= 0)
            {
                RegularSplit(cmd);
                return;
            }

            string strOnlyExec = cmd.Substring(1, iSecondQuot - 1);
            string strOnlyArgs = cmd.Substring(iSecondQuot + 1);

            if (strOnlyArgs.IndexOf(' ') == 0)
            {
                Executable = strOnlyExec;
                Arguments = Quotations.QuoteWithBlanks(strOnlyArgs);
            }
            else
            {
                RegularSplit(strOnlyArgs);
                Executable = strOnlyExec + Executable;
            }

            WriteLine(
                string.Format("Executable [{0}]. Arguments [{1}]",
                    Executable, Arguments));
        }

        void WriteLine(string s)
        {
            if (mConsoleWriter == null)
                return;
            mConsoleWriter.WriteLine(s);
        }

        IConsoleWriter mConsoleWriter;
    }
}
