/*
 * Reports a failed command by writing the command, path, exception message and stack trace to the
 * console writer, then failing the test.
 */
using System;
using System.Diagnostics;

using NUnit.Framework;

namespace Codice.Test.CommandRunner
{
    internal static class CommandException
    {
        internal static int Handle (
            string command, 
            string path,
            BasicCommandRunner.IConsoleWriter consoleWriter,
            Exception e)
        {
            string message = string.Format(
                "Error executing command {0} on path {1}. Error = {2}",
                command,
                path,
                e.Message + e.StackTrace);

            consoleWriter.WriteLine(message);

            // `Assert.Fail` throws, so the return of 1 is not reached when the assertion fires.
            Assert.Fail (message);

            return 1;
        }
    }
}
