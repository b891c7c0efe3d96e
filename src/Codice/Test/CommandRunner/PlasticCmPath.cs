/*
 * Returns the configured client path as an absolute path, wrapped in double quotes when it has a
 * space after its first character, or empty when none is set.
 */
using System.IO;

namespace Codice.Test.CommandRunner
{
    static class PlasticCmPath
    {
        internal static string Get()
        {
            string result = LaunchCommand.Get().GetClientPath();

            if (string.IsNullOrEmpty(result))
                return string.Empty;

            result = Path.GetFullPath(result);

            if (result.IndexOf(' ') > 0)
            {
                result = string.Format("\"{0}\"", result);
            }

            return result;
        }
    }
}
