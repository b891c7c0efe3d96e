/*
 * Asks cm fileinfo for one revision field of a path, formatted as the bare value, and parses it as
 * a long; non-numeric output throws FormatException. The doubled braces print literally, so cm
 * receives "{RevisionHeadChangeset}" or "{RevisionChangeset}".
 */
using NUnit.Framework;

namespace Codice.Test
{
    public static class FileInfoParser
    {
        public static long GetRevisionHeadChangeset(string path,
            string wkpath, string wkserver)
        {
            string result = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm fileinfo --fields=RevisionHeadChangeset " +
                    "--format=\"{{RevisionHeadChangeset}}\" \"{0}\" -wks={1}", path, wkserver),
                wkpath);

            return long.Parse(result);
        }

        public static long GetRevisionChangeset(string path,
            string wkpath, string wkserver)
        {
            string result = CmdRunner.ExecuteCommandWithStringResult(
                string.Format("cm fileinfo --fields=RevisionChangeset " +
                    "--format=\"{{RevisionChangeset}}\" \"{0}\" -wks={1}", path, wkserver),
                wkpath);

            return long.Parse(result);
        }
    }
}
