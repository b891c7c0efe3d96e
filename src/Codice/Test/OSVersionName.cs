/*
 * Names the operating system and its architecture for the test runner's report. On Linux the
 * name comes from /etc/os-release; elsewhere from the runtime.
 */
using System;
using System.IO;

namespace Codice.Test
{
    /// <summary>
    /// Windows and Mac are checked before any file is read, so only other systems consult
    /// /etc/os-release.
    /// </summary>
    public static class OSVersionName
    {
        public static string GetOSVersionName()
        {
            if (PlatformIdentifier.IsWindows())
                return Environment.OSVersion.VersionString;

            if (PlatformIdentifier.IsMac())
                return "Mac OS X " + Environment.OSVersion.Version;

            string prettyName = GetOsReleaseValue(PRETTY_NAME_KEY);

            // A missing file, or one without a PRETTY_NAME line, falls back to the runtime's
            // version string.
            return prettyName == null ? Environment.OSVersion.VersionString : prettyName;
        }

        public static string GetOSArchitectureType()
        {
            // This asks about the operating system, not the process, so a 32-bit process on a
            // 64-bit system still gives "64 bits".
            return Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";
        }

        static string GetOsReleaseValue(string key)
        {
            if (!File.Exists(OS_RELEASE_FILE))
                return null;

            foreach (string line in File.ReadAllLines(OS_RELEASE_FILE))
            {
                if (!line.StartsWith(key + "="))
                    continue;

                // The first matching line wins: PRETTY_NAME="Example OS 1" gives Example OS 1,
                // with the quotes at both ends trimmed.
                return line.Substring(key.Length + 1).Trim('"');
            }

            return null;
        }

        const string OS_RELEASE_FILE = "/etc/os-release";
        const string PRETTY_NAME_KEY = "PRETTY_NAME";
    }
}
