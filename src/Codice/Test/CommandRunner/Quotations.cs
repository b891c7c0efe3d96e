/*
 * Wraps occurrences of two fixed paths that contain spaces in double quotes, so that each such
 * path inside a command string stays one argument.
 */
using System;

namespace Codice.Test.CommandRunner
{
    static class Quotations
    {
        const string DOCUMENTS_AND_SETTINGS = @"c:\documents and settings";
        const string CONFIG_LOCAL = @"C:\Documents and Settings\tester\Configuración local";

        /// <summary>
        /// The longer constant begins with the shorter one, ignoring case, so it is quoted first;
        /// the second pass then finds that match preceded by a quote and skips it.
        /// </summary>
        internal static string QuoteWithBlanks(string inputStr)
        {
            string partialQuoted = QuoteWithBlanks(inputStr, CONFIG_LOCAL);

            return QuoteWithBlanks(partialQuoted, DOCUMENTS_AND_SETTINGS);
        }

        /// <summary>
        /// Each case-insensitive match is extended to the next space after it, or to the end, and
        /// quoted: a c:\documents and settings\x b becomes a "c:\documents and settings\x" b. A
        /// match right after a quote is skipped past the next quote, and the scan stops when no
        /// quote follows or it ends the string.
        /// </summary>
        internal static string QuoteWithBlanks(
            string inputStr,
            string toQuote)
        {
            int iStart = 0;
            string result = inputStr;

            while (iStart < result.Length)
            {
                int iPos = result.IndexOf(toQuote, iStart, StringComparison.OrdinalIgnoreCase);
                if (iPos < 0)
                {
                    return result;
                }

                if (iPos > 0 && result[iPos - 1] == '"')
                {
                    int iNext = result.IndexOf('"', iPos) + 1;

                    if (iNext == 0 || iNext == result.Length)
                        return result;

                    iStart = iNext;
                    continue;
                }

                int iEnd = result.IndexOf(' ', iPos + toQuote.Length);

                if (iEnd < 0)
                    iEnd = result.Length;

                string begin = result.Substring(0, iPos);
                string end = string.Empty;
                if (iEnd < result.Length)
                    end = result.Substring(iEnd, result.Length - iEnd);

                string quoted = result.Substring(iPos, iEnd - iPos);

                result = begin + "\"" + quoted + "\"" + end;

                iStart = iEnd;
            }

            return result;
        }
    }
}
