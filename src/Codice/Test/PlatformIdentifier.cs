/*
 * Tells which operating system the tests run on. Mono reports Unix on a Mac too, so a Mac is
 * recognised by its system folders.
 */
using System;
using System.IO;

namespace Codice.Test
{
    public static class PlatformIdentifier
    {
        public static bool IsWindows()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsMac()
        {
            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                return true;

            return Environment.OSVersion.Platform == PlatformID.Unix &&
                Directory.Exists(MAC_SYSTEM_DIR) &&
                Directory.Exists(MAC_APPLICATIONS_DIR);
        }

        const string MAC_SYSTEM_DIR = "/System/Library/CoreServices";
        const string MAC_APPLICATIONS_DIR = "/Applications";
    }
}
