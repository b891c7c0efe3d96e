/*
 * Turns a path into a full-path filter rule: unchanged on Windows, elsewhere prefixed with the
 * separator, so "a/b" becomes "/a/b".
 */
using System.IO;

namespace Codice.Test
{
    public class FilterRuleTranslator
    {
        public static string GetFullPathRule(string fullPath)
        {
            if (PlatformIdentifier.IsWindows())
                return fullPath;

            return Path.DirectorySeparatorChar + fullPath;
        }
    }
}
