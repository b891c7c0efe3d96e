/*
 * Forwards each line a command runner writes to the PNUnit services' test output.
 */
using PNUnit.Framework;
using Codice.Test.CommandRunner;

namespace Codice.Test
{
    public class ConsoleWriterHelper :
        BasicCommandRunner.IConsoleWriter
    {
        public void WriteLine(string s)
        {
            PNUnitServices.Get().WriteLine(s);
        }
    }
}
