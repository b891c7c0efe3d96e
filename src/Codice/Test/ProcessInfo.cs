/*
 * Reads the Unix process table under /proc. A line of /proc/<pid>/stat holds the pid, the command
 * name in parentheses (which may hold blanks) and then the state and the parent's pid.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Test
{
    public static class ProcessInfo
    {
        public static List<string> UnixGetChildrenPids(string pid)
        {
            List<string> result = new List<string>();

            foreach (string procDir in Directory.GetDirectories(PROC_DIR))
            {
                string childPid = Path.GetFileName(procDir);

                int dummy;
                if (!int.TryParse(childPid, out dummy))
                    continue;

                if (GetParentPid(Path.Combine(procDir, "stat")) == pid)
                    result.Add(childPid);
            }

            result.Sort((a, b) => int.Parse(a).CompareTo(int.Parse(b)));

            return result;
        }

        static string GetParentPid(string statFile)
        {
            string stat;

            try
            {
                stat = File.ReadAllText(statFile);
            }
            catch (IOException)
            {
                // The process ended while the table was read.
                return null;
            }

            string[] fields = stat.Substring(stat.LastIndexOf(')') + 1).Trim().Split(' ');

            return fields.Length > 1 ? fields[1] : null;
        }

        const string PROC_DIR = "/proc";
    }
}
