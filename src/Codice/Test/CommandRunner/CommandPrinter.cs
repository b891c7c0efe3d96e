/*
 * Formats each command for logging as "path$ command". Optional prefixes for command number,
 * wall-clock time and elapsed time are each switched on by a PNUnit user value equal to exactly
 * "true". When `PNUnitServices` is not ready, no prefixes are added.
 */
using System;

using PNUnit.Framework;

namespace Codice.Test.CommandRunner
{
    internal class CommandPrinter
    {
        /// <summary>
        /// Elapsed time is measured from the creation of this printer.
        /// </summary>
        DateTime mStart = DateTime.Now;

        /// <summary>
        /// Incremented only while numbering is enabled, so `GetCommandNumber` counts only the
        /// commands that were numbered.
        /// </summary>
        int mCommandNumber = 0;
        
        internal string GetCommandToPrint( string path, string command )
        {
            // Prefixes wrap the line from the inside out: number, then current time, then elapsed
            // time. With all three on, a line reads "[00:01:05] [10:22:03] [3] C:\wk$ cm ci".
            string cmdToPrint = string.Format("{0}$ {1}", path, command);

            if (ShowCommandNumber())
            {
                cmdToPrint = string.Format("[{0}] {1}", ++mCommandNumber, cmdToPrint);
            }

            if (ShowCurrentTime())
            {
                cmdToPrint = string.Format("[{0}] {1}", DateTime.Now.ToLongTimeString(), cmdToPrint);
            }

            if (ShowTestTime() )
            {
                // Only Hours, Minutes and Seconds are printed, so whole days of elapsed time do
                // not appear.
                TimeSpan timeDuration = DateTime.Now - mStart;
                cmdToPrint = string.Format ("[{0:00}:{1:00}:{2:00}] {3}", timeDuration.Hours, timeDuration.Minutes, timeDuration.Seconds, cmdToPrint);
            }

            return cmdToPrint;
        }

        bool ShowTestTime()
        {
            if (!PNUnitServices.Ready())
                return false;

            string showTestTimeSetting = PNUnitServices.Get().GetUserValue("show_test_time");
            return showTestTimeSetting == "true";
        }
        
        bool ShowCurrentTime()
        {
            if (!PNUnitServices.Ready())
                return false;

            string showTimeSetting = PNUnitServices.Get().GetUserValue("show_time");
            return showTimeSetting == "true";
        }
        
        bool ShowCommandNumber()
        {
            if (!PNUnitServices.Ready())
                return false;

            string showCmdNoSetting = PNUnitServices.Get().GetUserValue("show_cmd_no");
            return showCmdNoSetting == "true";
        }

        internal int GetCommandNumber()
        {
            return mCommandNumber;
        }
    }
}
