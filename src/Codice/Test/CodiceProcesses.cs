/*
 * Finds running processes that tests watch: the cm client, the Plastic server, or any process by
 * name. On Windows the lookup uses the process name directly. Elsewhere, the process CmdRunner
 * returns is treated as a parent whose first listed child is taken as the client, and names come
 * from each process's /proc stat file, matched by substring. Lookups return null when nothing
 * matches, and the client path writes a note to the PNUnit log.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;

using PNUnit.Framework;

namespace Codice.Test
{
    public class CodiceProcesses
    {
        public static Process GetClientProcess()
        {
            Process cmShell = CmdRunner.GetCmProcess();
            if (PlatformIdentifier.IsWindows())
                return cmShell;

            return GetMonoChildProcess(cmShell);
        }

        /// <summary>
        /// Takes the first PID that ProcessInfo lists for the parent and returns the matching entry
        /// of the current process list. An empty list, an unparsable PID, a PID no longer running
        /// or any exception each end in null. The exception case logs its message and then also the
        /// common failure line.
        /// </summary>
        static Process GetMonoChildProcess(Process cmShell)
        {
            try
            {
                List<string> output = ProcessInfo.UnixGetChildrenPids(cmShell.Id.ToString());

                if (output == null || output.Count < 1)
                {
                    PNUnitServices.Get().WriteLine("Unable to calculate cm bash's child process");
                    return null;
                }

                int pid;
                if (!int.TryParse(output[0], out pid))
                {
                    PNUnitServices.Get().WriteLine("Unable to parse cm bash's child process id");
                    return null;
                }

                Process[] processes = Process.GetProcesses();
                foreach (Process proc in processes)
                {
                    if (proc.Id == pid)
                        return proc;
                }
            }
            catch (Exception e)
            {
                PNUnitServices.Get().WriteLine(
                    string.Format("Could not retrieve cm child process list:" +
                        "[{0} - {1}]", e.Message, e.StackTrace));
            }

            PNUnitServices.Get().WriteLine("Unable to calculate cm bash's child process");
            return null;
        }

        public static Process GetServerProcess()
        {
            if (PlatformIdentifier.IsWindows())
                return GetSingleProcessByName("plasticd");

            // The match is by substring, so the first process in list order whose stat name
            // contains "plasticd5" wins.
            return GetLinuxProcessByName("plasticd5");
        }

        public static Process GetProcessByName(string name)
        {
            if (PlatformIdentifier.IsWindows())
                return GetSingleProcessByName(name);

            return GetLinuxProcessByName(name);
        }

        /// <summary>
        /// Compares against the name field of /proc/&lt;pid&gt;/stat, which the kernel writes in
        /// parentheses, e.g. "(plasticd5)"; the substring test is unaffected by them. Processes
        /// whose name cannot be read are skipped.
        /// </summary>
        public static Process GetLinuxProcessByName(string name)
        {
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                string processName = GetLinuxProcessName(process.Id);

                if (processName == null)
                    continue;

                if (processName.Contains(name))
                    return process;
            }

            return null;
        }

        /// <summary>
        /// When several processes share the name, the first element GetProcessesByName returns is
        /// used; no match gives null.
        /// </summary>
        static Process GetSingleProcessByName(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);

            if (processes == null || processes.Length == 0)
                return null;

            return processes[0];
        }

        /// <summary>
        /// Returns the second space-separated field of the first line. A missing file gives null,
        /// and any read error is logged as a warning and also gives null.
        /// </summary>
        static string GetLinuxProcessName(int pid)
        {
            try
            {
                string filename = string.Format("/proc/{0}/stat", pid);
                if (!File.Exists(filename))
                    return null;

                StreamReader sr = new StreamReader(filename);
                try
                {
                    string[] stats = sr.ReadLine().Split(' ');

                    string name = stats[1];

                    return name;
                }
                finally
                {
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                PNUnitServices.Get().WriteLine(
                   "WARNING: Unable to get process vSize: " + e.Message);
            }

            return null;
        }
    }
}
