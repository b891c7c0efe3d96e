/*
 * Finds the cm client by running "cm location" through CmdRunner and resolving its trimmed output
 * to a full path. The parameterless variants run it from the system temp folder. GetCmLocation
 * returns the folder of that executable, and IsRunningUnderJava works out once, then caches,
 * whether the located file is cm.jar.
 */
using System;
using System.IO;

using log4net;
using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test
{
    public class Cm
    {
        public static string GetCmLocation()
        {
            return GetCmLocation(Path.GetTempPath());
        }

        public static string GetCmLocation(string execPath)
        {
            string cmExec = GetCmExecutable(execPath);

            return Path.GetDirectoryName(cmExec);
        }

        public static string GetCmExecutable()
        {
            return GetCmExecutable(Path.GetTempPath());
        }

        public static bool IsRunningUnderJava()
        {
            // The flag pair caches the first answer, so later calls reuse it even when the first
            // lookup found no executable.
            if (!mRunningUnderJavaInitialized)
            {
                mRunningUnderJava = CalculateIfRunningUnderJava();
                mRunningUnderJavaInitialized = true;
            }

            return mRunningUnderJava;
        }

        static string GetCmExecutable(string execpath)
        {
            // A missing execution path throws at once, without any retry.
            if(!Directory.Exists(execpath))
                throw new Exception(string.Format("The execution path {0} does not exist!", execpath));

            int retries = 0;
            string path = null;
            // Retries up to MAX_RETRIES times and stops at the first attempt that leaves path
            // non-null.
            do
            {
                retries++;

                try
                {
                    path = CmdRunner.ExecuteCommandWithStringResult(
                        "cm location",
                        execpath);
                    LogManager.GetLogger("Cm").DebugFormat("GetCmExecutable retrieved {0}", path);
                    path = Path.GetFullPath(path.Trim());
                }
                catch(Exception ex)
                {
                    // path here is null if the command or Trim threw. It holds the raw output if
                    // only Path.GetFullPath failed, and in that case the loop ends and returns
                    // that raw value.
                    LogManager.GetLogger("CmLocation").ErrorFormat("Error running cm location {0}\nexecpath = {1}\npath = {2}",
                        ex.Message, execpath, path);
                    LogManager.GetLogger("CmLocation").DebugFormat(ex.StackTrace);
                }
            }
            while(path == null && retries < MAX_RETRIES);

            // When every attempt fails, a hint is written and null is returned. GetCmLocation then
            // passes null to Path.GetDirectoryName, which returns null.
            if(path == null)
            {
                PNUnitServices.Get().WriteLine(string.Format("cm location couldn't be executed.\n" +
                    "Make sure 'cm' is on the path in the shell where you're running the agent\n" +
                    "If you're running on Linux: make sure cm and plasticd scripts start with:\n" +
                    "     #!/bin/sh\n" +
                    "Or you won't be able to pass any test"));
            }

            return path;
        }

        static bool CalculateIfRunningUnderJava()
        {
            string cmExecutableName = Cm.GetCmExecutable();

            // The comparison ignores case, so a path ending in "CM.JAR" also counts.
            return cmExecutableName != null && cmExecutableName.ToLower().EndsWith("cm.jar");
        }

        const int MAX_RETRIES = 10;

        static bool mRunningUnderJavaInitialized = false;
        static bool mRunningUnderJava;
    }
}
