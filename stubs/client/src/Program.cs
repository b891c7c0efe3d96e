/*
 * Stand-in for the version-control client `cm` (an outside host this machine lacks): one small
 * program that answers the commands the library sends, each answer computed from the state that
 * earlier commands left (see Model.cs). `cm shell` prints the banner the library waits for, then
 * runs one command a line until `exit`: a line is `<args> -path="<dir>"` with, optionally,
 * `--shelloutputfile="<file>"` (the output and `CommandResult <code>` go there in one write;
 * without it they go to standard output), `--stack` and `--shellinputfile="<file>"` (the answers
 * to its questions, one a line, or `@PERSISTENT_INPUT=<answer>` for every question). `cm <args>`
 * runs one command: output on stdout, errors on stderr, answers read from stdin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CmStandIn
{
    class Context
    {
        internal List<string> Args;
        internal string Dir;
        internal string Wks;
        internal StringBuilder Out = new StringBuilder();
        internal StringBuilder Err = new StringBuilder();

        internal Context(List<string> args, string dir, IAnswers answers)
        {
            Dir = dir;
            mAnswers = answers;
            Args = new List<string>();

            foreach (string arg in args)
            {
                if (arg.StartsWith("-wks="))
                    Wks = arg.Substring("-wks=".Length);
                else
                    Args.Add(arg);
            }
        }

        internal string Command
        {
            get { return Args.Count == 0 ? string.Empty : Args[0]; }
        }

        internal string Option(string name)
        {
            foreach (string arg in Args)
                if (arg.StartsWith(name + "="))
                    return arg.Substring(name.Length + 1);

            return null;
        }

        internal bool Flag(string name)
        {
            return Args.Contains(name);
        }

        // The arguments after the command that are not options.
        internal List<string> Positionals
        {
            get
            {
                List<string> result = new List<string>();
                for (int i = 1; i < Args.Count; i++)
                    if (!Args[i].StartsWith("-"))
                        result.Add(Args[i]);
                return result;
            }
        }

        internal string FullPath(string path)
        {
            string full = Path.GetFullPath(Path.Combine(Dir, path));
            return full.Length > 1 ? full.TrimEnd('/') : full;
        }

        internal void WriteLine(string format, params object[] args)
        {
            Out.AppendFormat(format, args);
            Out.Append('\n');
        }

        /// <summary>
        /// Prints a question and its options, and returns the answer given for it.
        /// </summary>
        internal string Ask(string question, params string[] options)
        {
            WriteLine(question);
            for (int i = 0; i < options.Length; i++)
                WriteLine("{0}. {1}", i + 1, options[i]);
            if (options.Length > 0)
                Out.Append("Choose an option: ");

            string answer = mAnswers == null ? null : mAnswers.Next();
            if (answer == null)
                throw new CmException("No answer was given to the question: " + question);

            WriteLine(answer);
            return answer.Trim();
        }

        IAnswers mAnswers;
    }

    interface IAnswers
    {
        string Next();
    }

    class FileAnswers : IAnswers
    {
        internal FileAnswers(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith(PERSISTENT_PREFIX))
                    mPersistent = line.Substring(PERSISTENT_PREFIX.Length);
                else
                    mAnswers.Enqueue(line);
            }
        }

        public string Next()
        {
            if (mPersistent != null)
                return mPersistent;

            return mAnswers.Count == 0 ? null : mAnswers.Dequeue();
        }

        Queue<string> mAnswers = new Queue<string>();
        string mPersistent;

        const string PERSISTENT_PREFIX = "@PERSISTENT_INPUT=";
    }

    class StdinAnswers : IAnswers
    {
        public string Next()
        {
            return Program.Input.ReadLine();
        }
    }

    static class Program
    {
        internal static TextReader Input;

        static int Main(string[] args)
        {
            Encoding utf8 = new UTF8Encoding(false);
            Input = new StreamReader(Console.OpenStandardInput(), utf8);
            StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput(), utf8);
            StreamWriter stderr = new StreamWriter(Console.OpenStandardError(), utf8);
            stdout.AutoFlush = true;
            stderr.AutoFlush = true;

            if (args.Length > 0 && args[0] == "shell")
                return RunShell(stdout);

            Context c = new Context(new List<string>(args),
                Environment.CurrentDirectory, new StdinAnswers());
            int result = Execute(c);

            stdout.Write(c.Out.ToString());
            stderr.Write(c.Err.ToString());
            return result;
        }

        static int RunShell(TextWriter stdout)
        {
            stdout.WriteLine("Plastic SCM shell");

            string line;
            while ((line = Input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == string.Empty)
                    continue;
                if (line == "exit")
                    break;

                string dir = Environment.CurrentDirectory;
                string outputFile = null;
                IAnswers answers = null;
                List<string> args = new List<string>();

                foreach (string token in Tokenize(line))
                {
                    if (token.StartsWith("-path="))
                        dir = token.Substring("-path=".Length);
                    else if (token.StartsWith("--shelloutputfile="))
                        outputFile = token.Substring("--shelloutputfile=".Length);
                    else if (token.StartsWith("--shellinputfile="))
                        answers = new FileAnswers(token.Substring("--shellinputfile=".Length));
                    else if (token != "--stack")
                        args.Add(token);
                }

                Context c = new Context(args, dir, answers);
                int result = Execute(c);

                string output = c.Out.ToString() + c.Err.ToString();
                if (output.Length > 0 && !output.EndsWith("\n"))
                    output += "\n";
                output += "CommandResult " + result;

                if (outputFile == null)
                {
                    stdout.WriteLine(output);
                    continue;
                }

                File.WriteAllText(outputFile + ".tmp", output, new UTF8Encoding(false));
                File.Move(outputFile + ".tmp", outputFile);
            }

            return 0;
        }

        // Splits a line on blanks outside double quotes, dropping the quotes.
        internal static List<string> Tokenize(string line)
        {
            List<string> result = new List<string>();
            StringBuilder token = new StringBuilder();
            bool bInQuotes = false;
            bool bHasToken = false;

            foreach (char ch in line)
            {
                if (ch == '"')
                {
                    bInQuotes = !bInQuotes;
                    bHasToken = true;
                    continue;
                }

                if (ch == ' ' && !bInQuotes)
                {
                    if (bHasToken)
                        result.Add(token.ToString());
                    token.Length = 0;
                    bHasToken = false;
                    continue;
                }

                token.Append(ch);
                bHasToken = true;
            }

            if (bHasToken)
                result.Add(token.ToString());

            return result;
        }

        static int Execute(Context c)
        {
            try
            {
                return Dispatch(c);
            }
            catch (CmException e)
            {
                c.Err.Append(e.Message).Append('\n');
                return 1;
            }
            catch (Exception e)
            {
                c.Err.Append("Error: ").Append(e.Message).Append('\n');
                return 1;
            }
            finally
            {
                Store.CloseServer();
            }
        }

        static int Dispatch(Context c)
        {
            // Only the commands named in these cases are answered, and only under these short
            // names; any other command fails with an unknown-command error and exit code 1. The
            // real cm client also has commands such as diff and log, and long forms such as
            // checkin for ci.
            switch (c.Command)
            {
                case "location":
                    c.WriteLine(Path.Combine(Store.ClientDir, "cm"));
                    return 0;
                case "getconfig":
                    return ServerCommands.GetConfig(c);
                case "whoami":
                    return ServerCommands.WhoAmI(c);
                case "lu":
                    return ServerCommands.ListUsers(c);
                case "au":
                    return ServerCommands.ActivateUser(c, true);
                case "du":
                    return ServerCommands.ActivateUser(c, false);
                case "sto":
                    return ServerCommands.SetOwner(c);
                case "so":
                    return ServerCommands.ShowOwner(c);
                case "acl":
                    return ServerCommands.Acl(c);
                case "q":
                    return ServerCommands.Query(c);
                case "mkrep":
                    return ServerCommands.MakeRepository(c);
                case "mkbr":
                    return ServerCommands.MakeBranch(c);
                case "find":
                    return Find.Run(c);
                case "mkworkspace":
                    return WorkspaceCommands.MakeWorkspace(c);
                case "setselector":
                    return WorkspaceCommands.SetSelector(c);
                case "stb":
                    return WorkspaceCommands.SwitchToBranch(c);
                case "update":
                    return WorkspaceCommands.Update(c);
                case "add":
                    return WorkspaceCommands.Add(c);
                case "co":
                    return WorkspaceCommands.CheckOut(c);
                case "rm":
                    return WorkspaceCommands.Remove(c);
                case "mv":
                    return WorkspaceCommands.Move(c);
                case "ci":
                    return WorkspaceCommands.CheckIn(c);
                case "status":
                    return WorkspaceCommands.Status(c);
                case "ls":
                    return WorkspaceCommands.List(c);
                case "fileinfo":
                    return WorkspaceCommands.FileInfo(c);
                case "shelve":
                    return Shelves.Run(c);
                case "merge":
                    return MergeCommand.Run(c);
                default:
                    throw new CmException(string.Format("Unknown command '{0}'.", c.Command));
            }
        }
    }
}
