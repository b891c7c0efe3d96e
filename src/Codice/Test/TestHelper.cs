/*
 * Wraps test bodies run under PNUnit in shared setup and teardown. Most Run* methods read
 * positional test parameters, synchronize with the other tests through named barriers, prepare
 * workspace information and invoke the supplied delegate. In a finally block they then shut down
 * the command shell. Failures are logged and rethrown so the framework still sees them. Check*
 * methods end a test as ignored through Assert.Ignore, a port-keyed message exchange publishes and
 * reads a server's backend, and the nested BasicCommandRunner starts external commands with
 * escaped arguments and mono-related environment variables removed.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using log4net;
using log4net.Util;

using NUnit.Framework;
using PNUnit.Framework;

using Codice.Test.CommandRunner;

namespace Codice.Test
{
    public class TestHelper
    {
        /// <summary>
        /// Bit flags combined with |; for example CreateWkInfo|CleanWkInfo|GuiTest is 7, and
        /// IsFlagSet tests each bit on its own.
        /// </summary>
        [Flags]
        public enum RunTestOptions
        {
            None = 0,
            CreateWkInfo = 1,
            CleanWkInfo = 2,
            GuiTest = 4
        }

        public static object obj = new object();
        /// <summary>
        /// When true, RunLoadTest still enters both barriers and cleans up, but skips creating the
        /// workspace and calling the test delegate.
        /// </summary>
        public static bool dummy = false;

        /// <summary>
        /// Normalizes separators in both directions: on Unix a\b\c becomes a/b/c, and on Windows
        /// a/b/c becomes a\b\c.
        /// </summary>
        public static string GetPath(string path)
        {
            if (Path.DirectorySeparatorChar == '/')
                return path.Replace('\\', Path.DirectorySeparatorChar);
            else
                return path.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Restarts only when forced or when the "restart" user value is present for this run; this
        /// path always terminates the client shell first.
        /// </summary>
        public static void RestartServer(bool bForced)
        {
            if (bForced || PNUnitServices.Get().GetUserValue(RESTART_KEY) != null)
            {
                DoRestartServer(true);
            }
        }

        /// <summary>
        /// Same restart handshake, but the current command shell is kept running.
        /// </summary>
        public static void RestartServerNoCleanClient()
        {
            DoRestartServer(false);
        }

        /// <summary>
        /// Unlike RunMergeToolGuiTest, this sets all three options and deletes and recreates the
        /// workspace base directory from the first parameter before running. The binary path is the
        /// entry assembly's directory, so the workspace info there is cleaned and reused rather
        /// than initialized under the base path.
        /// </summary>
        public static void RunGuiTest(string methodTestName, ExecuteTestDelegate test)
        {
            LogManager.GetLogger("RunTest").Info("0 stage");

            RunTestOptions runTestOptions = RunTestOptions.None;
            runTestOptions |= RunTestOptions.CreateWkInfo;
            runTestOptions |= RunTestOptions.CleanWkInfo;
            runTestOptions |= RunTestOptions.GuiTest;

            string[] userParams = PNUnitServices.Get().GetTestParams();
            string wkBasePath = Path.GetFullPath(GetPath(userParams[0]));

            TryDeleteWkBasePath(wkBasePath);

            RunTest(methodTestName, test, GetGuiTestExecutablePath(), runTestOptions);
        }

        /// <summary>
        /// Only GuiTest is set, so no workspace info is created or cleaned and the base directory
        /// is left as it is; the Mono library check is skipped, as for every GUI test.
        /// </summary>
        public static void RunMergeToolGuiTest(string methodTestName, ExecuteTestDelegate test)
        {
            LogManager.GetLogger("RunTest").Info("0 stage");

            RunTestOptions runTestOptions = RunTestOptions.None;
            runTestOptions |= RunTestOptions.GuiTest;

            RunTest(methodTestName, test, GetGuiTestExecutablePath(), runTestOptions);
        }

        /// <summary>
        /// Default entry point: it creates and cleans workspace info and passes an empty binary
        /// path, so CreateWorkspaceInfo initializes the info under the base path.
        /// </summary>
        public static void RunTest(string methodTestName, ExecuteTestDelegate test)
        {
            RunTest(methodTestName, test, true, true);
        }

        /// <summary>
        /// Maps the two booleans onto RunTestOptions; for example (true, false) yields CreateWkInfo
        /// only, so the created info is left in place after the test.
        /// </summary>
        public static void RunTest(string methodTestName, ExecuteTestDelegate test,
            bool bCreateWkInfo, bool bCleanWkInfo)
        {
            RunTestOptions runTestOptions = RunTestOptions.None;
            if (bCreateWkInfo)
                runTestOptions |= RunTestOptions.CreateWkInfo;
            if (bCleanWkInfo)
                runTestOptions |= RunTestOptions.CleanWkInfo;

            RunTest(methodTestName, test, string.Empty, runTestOptions);
        }

        /// <summary>
        /// Enters SERVERRESTART and then SERVERRESTARTEDOK in that order, so the caller blocks at
        /// each barrier until its other participants arrive. When requested, the command shell is
        /// ended before either barrier is entered.
        /// </summary>
        static void DoRestartServer(bool bCleanClient)
        {
            ILog log = LogManager.GetLogger("Server");

            log.Debug("Going to restart the server");

            if (bCleanClient)
                CmdRunner.TerminateShell();

            EnterBarrier("SERVERRESTART");
            EnterBarrier("SERVERRESTARTEDOK");

            log.Debug("Server restarted");
        }

        /// <summary>
        /// Shared core of the non-distributed runners. Parameter [0] is the workspace base path,
        /// and Config.FillServerNames splits [1] into the two server strings handed to the
        /// delegate. Workspace setup happens only after the start barrier, so every participant has
        /// arrived before any of them creates workspace info. Any exception is logged, written to
        /// the test output and rethrown.
        /// </summary>
        static void RunTest(string methodTestName,
            ExecuteTestDelegate test,
            string binaryPath,
            RunTestOptions options)
        {
            LogManager.GetLogger("RunTest").Info("1 stage");
            InitLog(methodTestName);

            string wkbasepath = null;

            string testName = PNUnitServices.Get().GetTestName();

            try
            {
                LogManager.GetLogger("RunTest").Info("2 stage");

                PNUnitServices.Get().SetInfoOSVersion(GetOSVersion());

                LogManager.GetLogger("RunTest").Info("Before get test params");

                string[] userParams = PNUnitServices.Get().GetTestParams();

                LogManager.GetLogger("RunTest").Info("Before init barriers");

                PNUnitServices.Get().InitBarriers();

                LogManager.GetLogger("RunTest").Info("3 stage");

                // Unlike RunGuiTest and RunLoadTest, the path is not made absolute here.
                wkbasepath = GetPath(userParams[0]);

                string repSpec;
                string repServers;
                Config.FillServerNames(userParams[1], out repSpec, out repServers);

                EnterBarrier(PNUnitServices.Get().GetTestStartBarrier());

                LogManager.GetLogger("RunTest").Info("4 stage");

                // A non-empty binaryPath has its existing info cleaned and is reused; otherwise
                // Config.InitWksInfo returns the location, and the finally block cleans that same
                // value later.
                if (IsFlagSet(options, RunTestOptions.CreateWkInfo))
                    binaryPath = CreateWorkspaceInfo(binaryPath, wkbasepath);

                RestoreClientConfBackupIfAny();

                // Runs only on platforms other than Windows and macOS, and not for GUI tests. The
                // test fails if Mono.Posix.dll or Mono.Security.dll is found next to the cm
                // binaries or next to this test assembly.
                if (!PlatformIdentifier.IsWindows() &&
                    !PlatformIdentifier.IsMac() &&
                    !IsFlagSet(options, RunTestOptions.GuiTest))
                {
                    CheckMonoLibraries(binaryPath, "cm");

                    string currentDirectory = Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                    CheckMonoLibraries(currentDirectory, "pnunit");
                }

                LogManager.GetLogger("RunTest").Info("5 stage");

                // Removes a "winformstest:" prefix so the delegate gets the bare name; for example
                // "winformstest:Merge01" becomes "Merge01".
                string finalTestName = testName;
                if (finalTestName.StartsWith("winformstest:"))
                {
                    finalTestName = finalTestName.Substring("winformstest:".Length);
                }

                test(finalTestName, repSpec, repServers, wkbasepath);
            }
            catch (Exception ex)
            {
                // Records the failure here; the bare throw that follows keeps the original stack
                // trace for the framework.
                RunTestException(methodTestName, testName, ex);
                throw;
            }
            finally
            {
                // The end barrier is entered even after a failure, so other tests waiting on it
                // are not left blocked; cleanup runs after it.
                EnterBarrier(PNUnitServices.Get().GetTestEndBarrier());

                // If CreateWkInfo was unset, binaryPath still holds the value passed in: empty for
                // RunTest, or the entry directory for GUI tests.
                if (IsFlagSet(options, RunTestOptions.CleanWkInfo))
                    CleanWorkspaceInfo(binaryPath);

                // Times shell termination with Environment.TickCount and logs the milliseconds at
                // debug level.
                int cmShellTerminationStartTime = Environment.TickCount;
                CmdRunner.TerminateShell();
                LogManager.GetLogger("RunTest").DebugFormat("Terminate shell {0} ms",
                    (Environment.TickCount - cmShellTerminationStartTime));
            }
        }

        /// <summary>
        /// Logs the message at error level and the stack trace at debug level, then writes three
        /// lines to the test output. It does not rethrow; its callers do.
        /// </summary>
        static void RunTestException(string methodTestName, string testName, Exception e)
        {
            LogManager.GetLogger("RunTest").ErrorFormat("{0} {1} FAILED, exception {2}", methodTestName, testName, e.Message);
            LogManager.GetLogger("RunTest").Debug(e.StackTrace);

            PNUnitServices.Get().WriteLine(String.Format("Test {0} failed", methodTestName));
            PNUnitServices.Get().WriteLine(String.Format("Message: {0}", e.Message));
            PNUnitServices.Get().WriteLine(String.Format("Stack trace: {0}", e.StackTrace));
        }

        /// <summary>
        /// Distributed variant that skips creating workspace info but still calls
        /// Config.CleanWksInfo, with binaryPath left null.
        /// </summary>
        public static void RunDistributedGuiTest(string methodTestName,
            ExecuteDistributedTestDelegate test)
        {
            RunDistributedTest(methodTestName, test, false, true);
        }

        public static void RunDistributedTest(string methodTestName,
            ExecuteDistributedTestDelegate test)
        {
            RunDistributedTest(methodTestName, test, true, true);
        }

        /// <summary>
        /// Unlike RunTest, parameters [1] and [2] are passed as given for the repository spec and
        /// the server, with no FillServerNames split. Ignored tests are reported as IGNORED rather
        /// than FAILED, and both kinds are rethrown.
        /// </summary>
        static void RunDistributedTest(string methodTestName,
            ExecuteDistributedTestDelegate test,
            bool bCreateWkInfo,
            bool bCleanWkInfo)
        {
            InitLog(methodTestName);

            string wkbasepath = null;
            string binaryPath = null;

            string testName = PNUnitServices.Get().GetTestName();

            try
            {
                PNUnitServices.Get().SetInfoOSVersion(GetOSVersion());

                string[] userParams = PNUnitServices.Get().GetTestParams();

                PNUnitServices.Get().InitBarriers();

                wkbasepath = GetPath(userParams[0]);
                string repSpec = userParams[1];
                string repServer = userParams[2];

                EnterBarrier(PNUnitServices.Get().GetTestStartBarrier());

                if (bCreateWkInfo)
                    binaryPath = Config.InitWksInfo(wkbasepath);

                RestoreClientConfBackupIfAny();

                test(testName, repSpec, repServer, wkbasepath);
            }
            catch (IgnoreException ex)
            {
                // IgnoreException is caught before the general handler, so a test ended by
                // Assert.Ignore is not reported as a failure.
                PNUnitServices.Get().WriteLine(String.Format(
                    "{0} {1} IGNORED; message: {2}", methodTestName, testName, ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                PNUnitServices.Get().WriteLine(String.Format(
                    "{0} {1} FAILED, exception {2}", methodTestName, testName, ex.Message));
                throw;
            }
            finally
            {
                EnterBarrier(PNUnitServices.Get().GetTestEndBarrier());

                if (bCleanWkInfo)
                    Config.CleanWksInfo(binaryPath);

                CmdRunner.TerminateShell();
            }
        }

        /// <summary>
        /// Expects six parameters. [0] is the workspace base path, made absolute, and [1] is split
        /// into server and repository names. [2] is a server name used both for workspace creation
        /// and for the selector, and [3] is the workspace base name. [4] is a file count and [5] a
        /// random seed, both read with Int32.Parse, which throws on non-numeric text. The delegate
        /// receives the name of the created workspace.
        /// </summary>
        public static void RunLoadTest(string methodTestName, ExecuteLoadTestDelegate test)
        {
            InitLog(methodTestName);

            string testName = PNUnitServices.Get().GetTestName();

            string wkBasePath = null;
            string wkBaseName = null;
            string[] userParams = null;

            try
            {
                userParams = PNUnitServices.Get().GetTestParams();

                wkBasePath = Path.GetFullPath(GetPath(userParams[0]));
                string repServerName, repName;
                Config.FillServerNames(userParams[1], out repServerName, out repName);
                string gluonServerName = userParams[2];
                wkBaseName = userParams[3];
                int filesCount = Int32.Parse(userParams[4]);
                int randomSeed = Int32.Parse(userParams[5]);

                PNUnitServices.Get().InitBarriers();

                EnterBarrier(PNUnitServices.Get().GetTestStartBarrier());
                if (!dummy) {
                    string wkName = Workspace.CreateCommonWorkspaceWithSelector(
                        wkBaseName, repServerName, repName, wkBasePath, gluonServerName,
                        new SelectorGenerator(SelectorTypes.SelectorLoadTest, gluonServerName)
                    );

                    test(wkName, repName, filesCount, randomSeed);
                }
            }
            catch (Exception ex)
            {
                TestHelper.RunTestException(methodTestName, testName, ex);
                throw;
            }
            finally
            {
                TestHelper.EnterBarrier(PNUnitServices.Get().GetTestEndBarrier());

                CmdRunner.TerminateShell();
                //removing directory tree when was needed
                if (userParams[3].EndsWith("*"))
                {
                    Thread.Sleep(500);
                    wkBaseName = wkBaseName.Substring(0, wkBaseName.Length - 1);
                    FSHelper.DeleteCommonDirectory(Path.Combine(wkBasePath, wkBaseName));
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Runs the delegate with no barriers and no workspace info, reading [0] and [1] as RunTest
        /// does. Errors while terminating the shell are swallowed, so an exception thrown in the
        /// finally block cannot replace the test's own.
        /// </summary>
        public static void RunBotTest(string methodTestName, ExecuteTestDelegate test)
        {
            InitLog(methodTestName);

            string testName = PNUnitServices.Get().GetTestName();
            try
            {
                string[] userParams = PNUnitServices.Get().GetTestParams();

                string wkbasepath = TestHelper.GetPath(userParams[0]);

                string repSpec;
                string repServers;
                Config.FillServerNames(userParams[1], out repSpec, out repServers);

                test(testName, repSpec, repServers, wkbasepath);
            }
            catch (Exception ex)
            {
                TestHelper.RunTestException(methodTestName, testName, ex);
                throw;
            }
            finally
            {
                try
                {
                    CmdRunner.TerminateShell();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only when the file loads as an XmlDocument; any exception, such as a
        /// missing file or malformed markup, yields false.
        /// </summary>
        public static bool OpenXMLContent(string filePath)
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Strips spaces, carriage returns, line feeds and tabs from both ends only, so " a b\r\n"
        /// becomes "a b" and inner whitespace stays.
        /// </summary>
        public static string CleanString(string str)
        {
            return str.Trim(new char[] { ' ', '\r', '\n', '\t' } );
        }

        public static string ToLowerIfWindows(string s)
        {
            return PlatformIdentifier.IsWindows() ? s.ToLowerInvariant() : s;
        }

        /// <summary>
        /// Passes when the server name is a loopback address; otherwise Assert.Ignore throws and
        /// ends the test as ignored.
        /// </summary>
        public static void CheckIsNonDistributed(string repservername)
        {
            if (NetworkInfo.IsLoopBackAddress(repservername))
                return;

            Assert.Ignore("This test only works in non-distributed scenarios.");
        }

        public static void CheckIsWindows()
        {
            CheckIsWindows(string.Empty);
        }

        /// <summary>
        /// This overload, CheckIsNotMac, CheckIsNotWindows(string), CheckIsNotJavaClient and
        /// CheckIsNotSubmodulesSuite share one shape. Each returns when its condition holds, and
        /// otherwise calls Assert.Ignore with the message appended to a fixed reason.
        /// </summary>
        public static void CheckIsWindows(string message)
        {
            if (PlatformIdentifier.IsWindows())
                return;

            Assert.Ignore("This test cannot be run on non-windows OS: " + message);
        }

        public static void CheckIsNotMac(string message)
        {
            if (!PlatformIdentifier.IsMac())
                return;

            Assert.Ignore("This test cannot be run on Mac OS: " + message);
        }

        public static void CheckIsNotWindows()
        {
            CheckIsNotWindows(string.Empty);
        }

        public static void CheckIsNotWindows(string message)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            Assert.Ignore("This test cannot be run on windows OS: " + message);
        }

        public static void CheckIsNotJavaClient(string message)
        {
            if (!Cm.IsRunningUnderJava())
                return;

            Assert.Ignore("This test cannot be run by the java client: " + message);
        }

        public static void CheckIsNotSubmodulesSuite(string message)
        {
            if (!SubModules.IsSubmoduleSuite())
                return;

            Assert.Ignore("This test cannot be run using submodules: " + message);
        }

        /// <summary>
        /// FIPS mode is read from the "fips" user value through IsFIPSSuite; the ignore reason is
        /// fixed and takes no message.
        /// </summary>
        public static void CheckIsNotFips()
        {
            if (!IsFIPSSuite())
                return;

            Assert.Ignore("This test cannot be run in FIPS mode at this moment. Not supported scenario in FIPS.");
        }

        /// <summary>
        /// Stores the name in log4net's per-thread context, so log entries written on this thread
        /// can include it as the TestName property.
        /// </summary>
        public static void InitLog(string testName)
        {
            ((ContextPropertiesBase)ThreadContext.Properties)["TestName"] = testName;
        }

        /// <summary>
        /// On Windows the first two characters are lowercased, so "C:\work" becomes "c:\work".
        /// Replace lowers every occurrence of those two characters, not only the leading one. The
        /// path needs at least two characters, or Substring throws.
        /// </summary>
        public static string FixUnitDrive(string path)
        {
            if (!PlatformIdentifier.IsWindows())
                return path;

            string drive = path.Substring(0, 2);
            return path.Replace(drive, drive.ToLowerInvariant());
        }

        /// <summary>
        /// Encodes with source, converts those bytes to dest and decodes them with dest, giving the
        /// text as it reads after passing through the dest encoding.
        /// </summary>
        public static string GetEncodedString(
            string originalStr,
            Encoding source,
            Encoding dest)
        {
            byte[] imageBytes = source.GetBytes(originalStr);
            byte[] imageDest = Encoding.Convert(source, dest, imageBytes);
            char[] destChars = new char[dest.GetCharCount(imageDest, 0, imageDest.Length)];
            dest.GetChars(imageDest, 0, imageDest.Length, destChars, 0);
            return new string(destChars);
        }

        /// <summary>
        /// Sleeps until at least a second has passed since previousTicks. After 300 ms it sleeps
        /// 1000 - 300 + 1 = 701 ms, and after exactly 1000 ms it still sleeps 1 ms. After more than
        /// 1000 ms it returns at once.
        /// </summary>
        public static void WaitUntilNextSecond(int previousTicks)
        {
            long tickDifference = Environment.TickCount - previousTicks;

            if (tickDifference > MILLIS_PER_SECOND)
                return;

            int sleepingMillis = (int) (MILLIS_PER_SECOND - tickDifference) + 1;

            if (sleepingMillis <= 0)
                return;

            Thread.Sleep(sleepingMillis);
        }

        /// <summary>
        /// Runs "cm getconfig setfileasreadonly" in the workspace and takes the first parsed
        /// result. Only the exact lowercase strings "yes" and "true" count as enabled.
        /// </summary>
        public static bool GetSetFilesAsReadonly(string wkpath)
        {
            string result = CmdRunner.ExecuteCommandWithStringResult(
                "cm getconfig setfileasreadonly",
                wkpath);

            string setFilesAsReadonly = ResultParser.GetListResults(result)[0] as string;

            return setFilesAsReadonly.Equals("yes") ||
                setFilesAsReadonly.Equals("true");
        }

        /// <summary>
        /// Cleans through Config.CleanWksInfo and logs the elapsed milliseconds at debug level.
        /// </summary>
        public static void CleanWorkspaceInfo(string binaryPath)
        {
            int configCleanupTicks = Environment.TickCount;

            Config.CleanWksInfo(binaryPath);

            LogManager.GetLogger("RunTest").DebugFormat("Wk cleanup {0} ms",
                (Environment.TickCount - configCleanupTicks));
        }

        /// <summary>
        /// A caller-supplied binary path has its old info cleaned and is reused; only an empty or
        /// null path leads to fresh initialization under the base path.
        /// </summary>
        static string CreateWorkspaceInfo(string binaryPath, string wkbasepath)
        {
            if (!string.IsNullOrEmpty(binaryPath))
            {
                CleanWorkspaceInfo(binaryPath);
                return binaryPath;
            }

            return Config.InitWksInfo(wkbasepath);
        }

        /// <summary>
        /// Does nothing when Cm.GetCmLocation returns null or empty.
        /// </summary>
        static void RestoreClientConfBackupIfAny()
        {
            string cmLocation = Cm.GetCmLocation();
            if (string.IsNullOrEmpty(cmLocation))
                return;

            Config.RestoreClientConf(cmLocation);
        }

        /// <summary>
        /// GUI tests use the directory of the process's entry assembly as their binary path.
        /// </summary>
        static string GetGuiTestExecutablePath()
        {
            System.Reflection.Assembly entryAssembly =
                System.Reflection.Assembly.GetEntryAssembly();

            return Path.GetDirectoryName(entryAssembly.Location);
        }

        /// <summary>
        /// Formats the result as "name (architecture)" from OSVersionName.
        /// </summary>
        public static string GetOSVersion()
        {
            return string.Format("{0} ({1})", OSVersionName.GetOSVersionName(), OSVersionName.GetOSArchitectureType());
        }

        /// <summary>
        /// A null or empty port falls back to "8084". The backend is sent under an id built from
        /// the port: port "8084" gives "DDBB_Backend_Server_8084", which GetServerBackend reads
        /// back.
        /// </summary>
        public static void NotifyServerBackend(string port, string backend)
        {
            port = string.IsNullOrEmpty(port) ? "8084" : port;
            PNUnitServices.Get().WriteLine(string.Format("Notify server {0} backend: {1}", port, backend ));
            PNUnitServices.Get().ISendMessage(
                string.Format(BACKEND_MSG_ID_FORMAT, port), int.MaxValue, backend);
        }

        /// <summary>
        /// Major versions other than 5 and 6, such as 10, yield "N/A"; within those two majors, any
        /// minor version above 1 maps to the last name listed.
        /// </summary>
        static string GetWindowsVersion()
        {
            OperatingSystem osInfo = Environment.OSVersion;

            switch (osInfo.Version.Major)
            {
                case 5 : //Windows 2000, Windows XP, and Windows 2003
                    if (osInfo.Version.Minor == 0) return "Windows 2000";
                    else if (osInfo.Version.Minor == 1) return "Windows XP";
                    else return "Windows 2003";
                case 6 : //Windows Vista, Windows 7, and Windows 8
                    if (osInfo.Version.Minor == 0) return "Windows Vista";
                    else if (osInfo.Version.Minor == 1) return "Windows 7";
                    else return "Windows 8";
                default :
                    return "N/A";
            }
        }

        /// <summary>
        /// Logs entry and exit around the blocking PNUnit barrier call, so the logs show which test
        /// waits at which barrier.
        /// </summary>
        public static void EnterBarrier(string barrierName)
        {
            LogManager.GetLogger("Barriers").DebugFormat(
                ">>>Test {0} entering barrier {1}",
                PNUnitServices.Get().GetTestName(),
                barrierName);

            PNUnitServices.Get().EnterBarrier(barrierName);

            LogManager.GetLogger("Barriers").DebugFormat(
                "<<<Test {0} leaving barrier {1}",
                PNUnitServices.Get().GetTestName(),
                barrierName);
        }

        /// <summary>
        /// Expects "host:port". A null or empty value, or any value that does not split on ':' into
        /// exactly two parts, such as "host" or "a:b:c", returns null. For "srv:8087" it reads the
        /// id ending in "8087", matching what NotifyServerBackend published for that port. A
        /// message that is not a string yields null through the as cast.
        /// </summary>
        public static string GetServerBackend(string server)
        {
            PNUnitServices.Get().WriteLine(string.Format("Ask for server {0} backend", server));

            if (string.IsNullOrEmpty(server))
            {
                PNUnitServices.Get().WriteLine(string.Format(
                    "Invalid server {0}", server));

                return null;
            }

            var parts = server.Split(':');

            if (parts.Length != 2)
            {
                PNUnitServices.Get().WriteLine(string.Format(
                    "Invalid server {0}", server));

                return null;
            }

            var backend = PNUnitServices.Get().ReceiveMessage(
                string.Format(BACKEND_MSG_ID_FORMAT, parts[1])) as string;

            PNUnitServices.Get().WriteLine(string.Format(
                "Server {0} backend: {1}", server, backend ));

            return backend;
        }

        /// <summary>
        /// Exact, case-sensitive match on "jet"; a null backend gives false.
        /// </summary>
        public static bool IsJetBackend(string server)
        {
            return GetServerBackend(server) == "jet";
        }

        /// <summary>
        /// Throws when either Mono.Posix.dll or Mono.Security.dll exists in binaryPath and returns
        /// only when both are absent; directoryName only labels the message.
        /// </summary>
        static void CheckMonoLibraries(string binaryPath, string directoryName)
        {
            string monoPosixPath = Path.Combine(binaryPath, "Mono.Posix.dll");
            string monoSecurityPath = Path.Combine(binaryPath, "Mono.Security.dll");

            if (!File.Exists(monoPosixPath) && !File.Exists(monoSecurityPath))
                return;

            throw new Exception(string.Format(
                "No Mono.*.dll should be found inside the {0} directory ({1}).",
                directoryName,
                binaryPath));
        }

        /// <summary>
        /// True when the "fips" user value is set to anything at all.
        /// </summary>
        public static bool IsFIPSSuite()
        {
            return PNUnitServices.Get().GetUserValue(FIPS_KEY) != null;
        }

        /// <summary>
        /// For example, flags 5 (CreateWkInfo|GuiTest) and option CleanWkInfo (2) give 5 &amp; 2 =
        /// 0, so false. Passing None always yields true.
        /// </summary>
        static bool IsFlagSet(RunTestOptions flags, RunTestOptions option)
        {
            return (flags & option) == option;
        }

        /// <summary>
        /// Deletes and recreates the directory so a GUI test starts from an empty base. Only
        /// IOException is caught and turned into a warning, and if deletion throws it,
        /// CreateDirectory is skipped. Other exceptions propagate.
        /// </summary>
        static void TryDeleteWkBasePath(string wkBasePath)
        {
            try
            {
                if (Directory.Exists(wkBasePath))
                    FSHelper.DeleteDirectoryRecurse(wkBasePath, false);

                Directory.CreateDirectory(wkBasePath);
            }
            catch (IOException)
            {
                PNUnitServices.Get().WriteLine(
                    "WARNING: Unable to delete wkBasePath:" + wkBasePath);
            }
        }

        const string RESTART_KEY = "restart";
        const string BACKEND_MSG_ID_FORMAT = "DDBB_Backend_Server_{0}";
        const string FIPS_KEY = "fips";
        const long MILLIS_PER_SECOND = 1000;
    }

    namespace CommandRunner
    {
        /// <summary>
        /// Builds a Process from a command line and starts it, then either waits for it or captures
        /// its streams, with an optional configured pause afterwards.
        /// </summary>
        public static class BasicCommandRunner
        {
            /// <summary>
            /// Copied into CreateNoWindow for every process built afterwards.
            /// </summary>
            public static bool HideConsole = false;

            internal interface IConsoleWriter
            {
                void WriteLine(string s);
            }

            private static class Args
            {
                /// <summary>
                /// On non-Windows every '#' gets a backslash, so "a#b" becomes "a\#b"; Windows
                /// arguments are left unchanged.
                /// </summary>
                internal static string Escape(string args)
                {
                    if(PlatformIdentifier.IsWindows())
                        return args;

                    return args.Replace("#", "\\#");
                }
            }

            /// <summary>
            /// Pauses for cmd_wait_time milliseconds when that value is set. If wait_command is
            /// set, only commands containing it as a substring wait. Otherwise wait_command_no
            /// limits the pause to the command whose printer number matches. With neither set,
            /// every command waits. Nothing happens until PNUnitServices is ready, and int.Parse
            /// throws on a non-numeric wait time.
            /// </summary>
            static void WaitAfterRunCommand(
                string cmd,
                IConsoleWriter consoleWriter,
                CommandPrinter commandPrinter)
            {
                if(!PNUnitServices.Ready())
                    return;

                string waitTime = PNUnitServices.Get().GetUserValue("cmd_wait_time");

                if(waitTime == null || waitTime == string.Empty)
                    return;

                string wait_command = PNUnitServices.Get().GetUserValue("wait_command");

                if (wait_command != null && wait_command != string.Empty)
                {
                    if (cmd.IndexOf(wait_command) >= 0)
                    {
                        consoleWriter.WriteLine(string.Format(
                            "****** waiting {0} after command {1}", waitTime, cmd));

                        Thread.Sleep(int.Parse(waitTime));
                    }
                }
                else
                {
                    string wait_command_no = PNUnitServices.Get().GetUserValue("wait_command_no");
                    if (wait_command_no != null && wait_command_no != string.Empty)
                    {
                        if (wait_command_no == commandPrinter.GetCommandNumber().ToString())
                        {

                            consoleWriter.WriteLine(string.Format(
                                    "****** waiting {0} after command {1}", waitTime, 
                                    commandPrinter.GetCommandNumber()));

                            Thread.Sleep(int.Parse(waitTime));
                        }
                    }
                    else
                    {

                        consoleWriter.WriteLine(string.Format(
                            "****** waiting {0} after command", waitTime));

                        Thread.Sleep(int.Parse(waitTime));
                    }
                }
            }

            /// <summary>
            /// Splits cmd into executable and arguments with ProcessSplitter and escapes the
            /// arguments. UseShellExecute is false, which .NET requires for redirected streams and
            /// custom environment variables. Caller-supplied variables are applied first. Then any
            /// variable whose name contains "mono" in any letter case is removed, including ones
            /// just supplied, such as MONO_PATH.
            /// </summary>
            static Process BuildProcess(string cmd, string workingdir, bool bRedirectStreams,
                IConsoleWriter consoleWriter, System.Collections.Hashtable environmentVariables)
            {
                ProcessSplitter splitter = new ProcessSplitter(consoleWriter);

                splitter.Split(cmd);

                Process exeprocess = new Process();
                exeprocess.StartInfo.FileName = splitter.Executable;
                exeprocess.StartInfo.WorkingDirectory = workingdir;
                exeprocess.StartInfo.Arguments = Args.Escape(splitter.Arguments);
                exeprocess.StartInfo.CreateNoWindow = HideConsole;
                exeprocess.StartInfo.RedirectStandardOutput = bRedirectStreams;
                exeprocess.StartInfo.RedirectStandardInput = bRedirectStreams;
                exeprocess.StartInfo.RedirectStandardError = bRedirectStreams;
                exeprocess.StartInfo.UseShellExecute = false;

                if (environmentVariables != null)
                {
                    foreach (string key in environmentVariables.Keys)
                    {
                        // A non-string value becomes null through the as cast.
                        exeprocess.StartInfo.EnvironmentVariables[key] =
                            environmentVariables[key] as string;
                    }
                }

                // Keys are collected first because removing entries while enumerating the same
                // dictionary would break the enumeration.
                var keysToDelete = new ArrayList();

                foreach (string key in exeprocess.StartInfo.EnvironmentVariables.Keys)
                {
                    if (key.ToLower().IndexOf("mono") >= 0)
                        keysToDelete.Add(key);
                }

                foreach (string key in keysToDelete)
                    exeprocess.StartInfo.EnvironmentVariables.Remove(key);

                return exeprocess;
            }

            /// <summary>
            /// The configured wait happens before the result check, for failed commands too; a
            /// non-zero exit code is only reported, never thrown.
            /// </summary>
            internal static void AfterRunCommand(
                string command,
                int result,
                IConsoleWriter consoleWriter,
                CommandPrinter commandPrinter)
            {
                WaitAfterRunCommand(command, consoleWriter, commandPrinter);

                if (result == 0)
                    return;

                consoleWriter.WriteLine(string.Format(
                    "Command {0} failed with error code {1}", command, result));
            }

            /// <summary>
            /// Returns the started process; the caller is responsible for waiting on it and calling
            /// Close.
            /// </summary>
            internal static Process Run(string cmd, string workingdir,
                bool bRedirectStreams,
                IConsoleWriter consoleWriter,
                System.Collections.Hashtable envVars)
            {
                Process exeprocess = BuildProcess(
                    cmd, workingdir, bRedirectStreams, consoleWriter, envVars);

                exeprocess.Start();

                return exeprocess;
            }

            /// <summary>
            /// Always redirects all three streams. Non-empty input is quoted with
            /// Quotations.QuoteWithBlanks and followed by a newline, and stdin is then closed so
            /// the child sees the end of input. Output and error are decoded as UTF-8. The exit
            /// code is read only after both streams are drained and WaitForExit returns.
            /// </summary>
            internal static int RunAndWaitWithInput(string cmd, string workingdir,
                string input,
                IConsoleWriter consoleWriter,
                System.Collections.Hashtable envVars,
                out string output,
                out string error)
            {
                Process exeprocess = Run(cmd, workingdir, true, consoleWriter, envVars);

                try
                {
                    if(input != null && input != string.Empty)
                    {
                        input = Quotations.QuoteWithBlanks(input);

                        // On non-Windows the UTF-8 bytes go straight to the base stream, bypassing
                        // the encoding of StandardInput itself.
                        if (!PlatformIdentifier.IsWindows())
                        {
                            byte[] ba = Encoding.UTF8.GetBytes(input);
                            exeprocess.StandardInput.BaseStream.Write(ba, 0, ba.Length);
                        }
                        else
                        {
                            exeprocess.StandardInput.Write(input);
                        }

                        exeprocess.StandardInput.WriteLine();
                        exeprocess.StandardInput.Flush();
                        exeprocess.StandardInput.Close();
                    }

                    StreamReader errStream =
                        new StreamReader(exeprocess.StandardError.BaseStream, Encoding.UTF8);
                    // read while standard output is read, so that neither pipe fills up
                    System.Threading.Tasks.Task<string> errRead = errStream.ReadToEndAsync();

                    using (StreamReader outStream =
                        new StreamReader(exeprocess.StandardOutput.BaseStream, Encoding.UTF8))
                    {
                        output = outStream.ReadToEnd();
                    }

                    using (errStream)
                    {
                        error = errRead.Result;
                    }

                    exeprocess.WaitForExit();

                    return exeprocess.ExitCode;
                }
                finally
                {
                    exeprocess.Close();
                }
            }

            /// <summary>
            /// Prints the command through the printer, runs it without redirection, waits for it,
            /// applies AfterRunCommand and returns the exit code. Any exception, including a
            /// failure to start, goes to CommandException.Handle, and its value is returned
            /// instead.
            /// </summary>
            internal static int RunAndWait(
                string command,
                string path,
                IConsoleWriter consoleWriter,
                CommandPrinter commandPrinter,
                System.Collections.Hashtable envVars)
            {
                consoleWriter.WriteLine(commandPrinter.GetCommandToPrint(path, command));

                try
                {
                    Process exeprocess = Run(command, path, false, consoleWriter, envVars);

                    try
                    {
                        exeprocess.WaitForExit();

                        int iresult = exeprocess.ExitCode;

                        AfterRunCommand(command, iresult, consoleWriter, commandPrinter);

                        return iresult;
                    }
                    finally
                    {
                        exeprocess.Close();
                    }
                }
                catch (Exception ex)
                {
                    return CommandException.Handle(command, path, consoleWriter, ex);
                }
            }
        }
    }
}
