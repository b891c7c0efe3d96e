/*
 * Test helpers for client configuration. They locate cm's folder, the per-user configuration
 * folder and the server folder. They back up and restore client.conf, remoting.conf,
 * filetypes.conf and the globalconfig folder using a ".bak" twin beside the original. They also
 * reset the workspace, repository and server lists kept beside cm, and append rules to the pattern
 * files at a workspace root. Save and restore calls pair up: a save leaves name + ".bak", and a
 * restore moves that backup back over the live copy, consuming it. Several helpers call
 * CmdRunner.TerminateShell before touching a file.
 */
using System;
using System.IO;

using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test
{
    public class Config
    {
        public const string CLOAKED_CONF_FILE = "cloaked.conf";

        public const string LOCKS_FILE_NAME = "plastic.currentlocks";
        public const string LOCKS_CONF_FILE_NAME = "lock.conf";

        public const string WORKSPACES_FILE = "plastic.workspaces";
        public const string REPOSTIORIES_FILE = "plastic.repositories";
        public const string SERVERS_FILE = "plastic.servers";
        public const string CHANGES_FILE = "plastic.changes";
        public const string MERGES_FILE = "plastic.merges";
        public const string MERGE_PROGRESS_FILE = "plastic.mergeprogress";
        public const string WKTREE_FILE = "plastic.wktree";
        public const string MERGES_CHANGES = "plastic.mergeschanges";
        public const string WORKSPACE_FILE = "plastic.workspace";
        public const string SELECTOR_FILE = "plastic.selector";
        public const string TRANSFORMERRULES_FILE = "plastic.transformerrules";
        public const string PLASTIC_WK_DIR = ".plastic";

        public const string PLASTIC_WIN_CONF_DIR = "plastic4";
        public const string PLASTIC_LINUX_CONF_DIR = ".plastic4";

        /// <summary>
        /// Suffix shared by every backup; each restore looks only for the original name plus this
        /// suffix.
        /// </summary>
        private static string BAK_EXT = ".bak";
        private const string DATA_DIR = "data";
        private const string NORMAL_CONF = "client.conf";

        /// <summary>
        /// Appends the server as a new line of plastic.servers, opening the file for append and
        /// creating it if missing. ResetWKsInfo leaves that file ending in a newline, so the first
        /// server lands on its own line.
        /// </summary>
        public static void AddServer(string wkBasePath, string server)
        {
            string cmLocation = Cm.GetCmLocation(wkBasePath);
            Assert.IsNotNullOrEmpty(cmLocation, "cm not found");

            string serversFile = Path.Combine(cmLocation, SERVERS_FILE);

            StreamWriter sw = new StreamWriter(serversFile, true);
            try
            {
                sw.WriteLine(server);
            }
            finally
            {
                sw.Close();
            }
        }

        public static void SaveClientConf(string cmPath)
        {
            Config.SaveClientConfAndGetBackupFile(cmPath);
        }

        /// <summary>
        /// Moves, rather than copies, the globalconfig folder to "globalconfig.bak", replacing an
        /// older backup, so the folder is absent until the restore runs. The shell is terminated
        /// even when there is no folder to move.
        /// </summary>
        public static void SaveGlobalConfigurationDirectory()
        {
            CmdRunner.TerminateShell();

            string configDir = Config.GetConfigurationDirectory();
            string globalConfigDir = Path.Combine(configDir, "globalconfig");

            if (!Directory.Exists(globalConfigDir))
                return;

            string globalConfigDirBackup = globalConfigDir + Config.BAK_EXT;
            if (Directory.Exists(globalConfigDirBackup))
                Directory.Delete(globalConfigDirBackup, true);

            Directory.Move(globalConfigDir, globalConfigDirBackup);
        }

        /// <summary>
        /// Returns without stopping the shell unless a backup exists. Otherwise it deletes any live
        /// globalconfig folder and moves the backup into its place.
        /// </summary>
        public static void RestoreGlobalConfigurationDirectory()
        {
            string configurationDirectory = Config.GetConfigurationDirectory();
            string globalConfigDir = Path.Combine(configurationDirectory, "globalconfig");
            string globalConfigDirBackup = globalConfigDir + Config.BAK_EXT;

            if (!Directory.Exists(globalConfigDirBackup))
                return;

            CmdRunner.TerminateShell();

            if (Directory.Exists(globalConfigDir))
                Directory.Delete(globalConfigDir, true);

            Directory.Move(globalConfigDirBackup, globalConfigDir);
        }

        public static string GetClientConfAtPath(string path)
        {
            return Path.Combine(path, Config.NORMAL_CONF);
        }

        public static string SaveRemotingConfAndGetBackupFile(string cmPath)
        {
            return SaveConfigFileAndGetBackupFile(cmPath, "remoting.conf"); 
        }

        public static string SaveClientConfAndGetBackupFile(string cmPath)
        {
            return SaveConfigFileAndGetBackupFile(cmPath, Config.NORMAL_CONF);
        }

        /// <summary>
        /// Copies cmPath/filename to the same path plus ".bak", first deleting an old backup, and
        /// returns the backup path; the original stays in place. When the file is absent, nothing
        /// is copied and an empty string is returned instead of a path. Example: "/opt/cm" with
        /// "client.conf" gives "/opt/cm/client.conf.bak".
        /// </summary>
        static string SaveConfigFileAndGetBackupFile(string cmPath, string filename)
        {
            CmdRunner.TerminateShell();

            string normalConf = Path.Combine(cmPath, filename);

            if (!File.Exists(normalConf))
                return string.Empty;

            string backupConf = normalConf + Config.BAK_EXT;
            if (File.Exists(backupConf))
                File.Delete(backupConf);

            File.Copy(normalConf, backupConf, true);
            return backupConf;
        }

        /// <summary>
        /// Walks from wkBasePath up through its parents, testing a candidate server folder at each
        /// level, and returns the first one that exists. When the path runs out, it throws
        /// DirectoryNotFoundException naming the starting path. Only the Mac candidate depends on
        /// the current level; elsewhere the candidate is the "server" folder beside cm's folder.
        /// </summary>
        public static string GetServerPath(string wkBasePath)
        {
            string searchedPath = wkBasePath;

            do
            {
                string serverPath = GetServerPathOSDependant(wkBasePath);

                if (Directory.Exists(serverPath))
                    return serverPath;

                wkBasePath = Path.GetDirectoryName(wkBasePath);
            } while (!string.IsNullOrEmpty(wkBasePath));

            throw new DirectoryNotFoundException("Server folder not found for wkBasePath: " + searchedPath);
        }

        /// <summary>
        /// On Windows this is plastic4 under the local application data folder. Elsewhere it is
        /// .plastic4 under the Personal special folder, which on Unix runtimes is the home
        /// directory.
        /// </summary>
        public static string GetConfigurationDirectory()
        {
            if (PlatformIdentifier.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PLASTIC_WIN_CONF_DIR);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), PLASTIC_LINUX_CONF_DIR);
        }

        static string GetServerPathOSDependant(string wkBasePath)
        {
            if (!PlatformIdentifier.IsMac())
                return Path.Combine(Path.GetDirectoryName(Cm.GetCmLocation()), "server");

            return GetMacServerBundlePath(wkBasePath);
        }

        /// <summary>
        /// Example: "/u/t/wk" gives wkPath "/u/t" and parent "/u", so the candidate is
        /// "/u/server/PlasticSCMServer.app/Contents/MonoBundle". Relative paths are first made
        /// absolute against the current directory.
        /// </summary>
        static string GetMacServerBundlePath(string wkBasePath)
        {
            wkBasePath = Path.GetFullPath(wkBasePath);
            string wkPath = Path.GetDirectoryName(wkBasePath);
            string parentDir = Path.GetDirectoryName(wkPath);
            string serverFolder = Path.Combine(parentDir, "server");
            string bundle = Path.Combine(serverFolder, "PlasticSCMServer.app");
            string bundleContent = Path.Combine(bundle, "Contents");
            string mono = Path.Combine(bundleContent, "MonoBundle");
            return mono;
        }

        /// <summary>
        /// Gives the "server" folder two levels above the full path, e.g. "/u/t/wk" gives
        /// "/u/server", and logs it.
        /// </summary>
        static string FallBackCalculateServerPath(string wkBasePath)
        {
            wkBasePath = Path.GetFullPath(wkBasePath);
            string wkPath = Path.GetDirectoryName(wkBasePath);

            string parentDir = Path.GetDirectoryName(wkPath);
            string serverFolder = Path.Combine(parentDir, "server");

            PNUnitServices.Get().WriteLine("Falling back to server path calculation through wkPath...Path:" + serverFolder);

            return serverFolder;
        }

        private static string GetFileTypesPath()
        {
            return Path.Combine(GetConfigurationDirectory(), "filetypes.conf");
        }

        /// <summary>
        /// Copies filetypes.conf to filetypes.conf.bak, replacing an old backup. With no
        /// filetypes.conf it returns and leaves any existing backup alone. Unlike the other saves,
        /// it leaves the shell running.
        /// </summary>
        public static void SaveFileTypesFile()
        {
            string filetypesPath = GetFileTypesPath();

            if (!File.Exists(filetypesPath))
                return;

            if (File.Exists(filetypesPath + BAK_EXT))
                File.Delete(filetypesPath + BAK_EXT);

            File.Copy(filetypesPath, filetypesPath + BAK_EXT, true);
        }

        /// <summary>
        /// Replaces the whole file with content plus a line break. The assert fails the test when
        /// the file is missing, so this cannot create it. The writer stays null until opened, so
        /// finally closes it only if it was created.
        /// </summary>
        public static void SetFileTypesFile(string content)
        {
            StreamWriter sw = null;

            try
            {
                string filetypesPath = GetFileTypesPath();

                Assert.IsTrue(File.Exists(filetypesPath),
                    "FileTypes file does not exist");

                CmdRunner.TerminateShell();

                sw = new StreamWriter(filetypesPath, false);

                sw.WriteLine(content);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Moves the backup back over filetypes.conf, consuming it. Without a backup, the live file
        /// is left as is.
        /// </summary>
        public static void RestoreFileTypesFile()
        {
            string filetypesPath = GetFileTypesPath();

            if (!File.Exists(filetypesPath + BAK_EXT))
                return;

            if (File.Exists(filetypesPath))
                File.Delete(filetypesPath);

            File.Move(filetypesPath + BAK_EXT, filetypesPath);
        }

        /// <summary>
        /// Same restore for cm's client.conf; because the backup is moved, a second call finds none
        /// and returns.
        /// </summary>
        public static void RestoreClientConf(string cmPath)
        {
            string normalConf = Path.Combine(cmPath, Config.NORMAL_CONF);

            if (!File.Exists(normalConf + Config.BAK_EXT))
                return;

            CmdRunner.TerminateShell();

            if (File.Exists(normalConf))
                File.Delete(normalConf);

            File.Move(normalConf + Config.BAK_EXT, normalConf);
        }

        /// <summary>
        /// Takes both paths explicitly, so it pairs with the path a Save...AndGetBackupFile call
        /// returned. A backup path that names no file makes it return without stopping the shell.
        /// </summary>
        public static void RestoreConfigFileForced(string clientConfPath, string backupFileToRestorePath)
        {
            if (!File.Exists(backupFileToRestorePath))
                return;

            CmdRunner.TerminateShell();

            if (File.Exists(clientConfPath))
                File.Delete(clientConfPath);

            File.Move(backupFileToRestorePath, clientConfPath);
        }

        /// <summary>
        /// Splits a "workspace server;repository server" value: "a:1;b:2" gives wkservername "a:1"
        /// and repservername "b:2". A value without ';' sets both to itself. Text after a second
        /// ';' is dropped, and a trailing ';' gives an empty repository server.
        /// </summary>
        public static void FillServerNames(
            string servername, 
            out string repservername, 
            out string wkservername)
        {
            wkservername = servername;
            repservername = servername;

            if (servername.IndexOf(";") > -1)
            {
                string[] servernames = servername.Split(';');
                wkservername = servernames[0];
                repservername = servernames[1];
            }
        }

        /// <summary>
        /// Each exclusion variant prefixes the pattern with "!" and appends it to the same file as
        /// the plain rule, e.g. "*.log" becomes "!*.log" in ignore.conf.
        /// </summary>
        public static void AddIgnoreExclusion(string wkPath, string pattern)
        {
            AddIgnoredPattern(wkPath, "!" + pattern);
        }

        public static void AddIgnoredPattern(
            string wkPath, 
            string pattern)
        {
            AddPattern(pattern, GetIgnoredFilePath(wkPath));
        }

        public static string GetIgnoredFilePath(string wkPath)
        {
            return Path.Combine(wkPath, "ignore.conf");
        }

        public static void AddWritableExclusion(string wkPath, string pattern)
        {
            AddWritablePattern(wkPath, "!" + pattern);
        }

        public static void AddWritablePattern(
            string wkPath, 
            string pattern)
        {
            AddPattern(pattern, GetWritableFilePath(wkPath));
        }

        public static string GetWritableFilePath(string wkPath)
        {
            return Path.Combine(wkPath, "writable.conf");
        }

        public static void AddHiddenChangedExclusion(string wkPath, string pattern)
        {
            AddHiddenChangedPattern(wkPath, "!" + pattern);
        }

        public static void AddHiddenChangedPattern(
            string wkPath, 
            string pattern)
        {
            AddPattern(pattern, GetHiddenChangedFilePath(wkPath));
        }

        public static string GetHiddenChangedFilePath(string wkPath)
        {
            return Path.Combine(wkPath, "hidden_changes.conf");
        }

        public static void AddReadonlyExclusion(string wkPath, string pattern)
        {
            AddReadonlyPattern(wkPath, "!" + pattern);
        }

        public static void AddReadonlyPattern(
            string wkPath, 
            string pattern)
        {
            AddPattern(pattern, GetReadonlyFilePath(wkPath));
        }

        public static string GetReadonlyFilePath(string wkPath)
        {
            return Path.Combine(wkPath, "readonly.conf");
        }

        public static string GetFullyCheckedDirsFilePath(string wkPath)
        {
            return Path.Combine(Path.Combine(wkPath, PLASTIC_WK_DIR), "plastic.fullycheckeddirectories");
        }

        /// <summary>
        /// Appends the pattern as one line, creating the file when it does not exist. Existing
        /// rules are kept and duplicates are not checked.
        /// </summary>
        static void AddPattern(string pattern, string file)
        {
            StreamWriter sw = null;
            try
            {
                sw = File.AppendText(file);
                sw.WriteLine(pattern);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        public static void AddCloakedPattern(string wkPath, string pattern)
        {
            AddPattern(pattern, GetCloakedFilePath(wkPath));
        }

        public static void AddCloakedExclusion(string wkPath, string pattern)
        {
            AddCloakedPattern(wkPath, "!" + pattern);
        }

        public static string GetCloakedFilePath(string wkPath)
        {
            return Path.Combine(wkPath, CLOAKED_CONF_FILE);
        }

        /// <summary>
        /// Returns null for a null or empty path without touching anything. Otherwise it creates
        /// the folder if needed, asserts that Cm.GetCmLocation finds a location from it, and resets
        /// the three list files there. It returns that location for a later CleanWksInfo.
        /// </summary>
        public static string InitWksInfo(string wkbasePath)
        {
            if (wkbasePath == null ||
                wkbasePath == string.Empty)
                return null;

            if (!Directory.Exists(wkbasePath))
                Directory.CreateDirectory(wkbasePath);

            string cmLocation = Cm.GetCmLocation(wkbasePath);

            Assert.IsNotNullOrEmpty(cmLocation, "cm not found");

            ResetWKsInfo(cmLocation);
            
            return cmLocation;
        }

        public static void CleanWksInfo(string cmLocation)
        {
            if (cmLocation == null ||
                cmLocation == string.Empty)
                return;

            ResetWKsInfo(cmLocation);
        }

        /// <summary>
        /// Synchronized on a static method locks on the Config type, so threads in one process
        /// cannot interleave resets. Each list is deleted and rewritten with a single comment line;
        /// the servers file also gets a trailing newline so AddServer's entry starts a new line.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static void ResetWKsInfo(string cmlocation)
        {
            string wkFile = Path.Combine(cmlocation, WORKSPACES_FILE);
            string repFile = Path.Combine(cmlocation, REPOSTIORIES_FILE);
            string srvFile = Path.Combine(cmlocation, SERVERS_FILE);

            FSHelper.DeleteFile(wkFile);
            FSHelper.DeleteFile(repFile);
            FSHelper.DeleteFile(srvFile);

            FSHelper.WriteFile(wkFile, "// wks");
            FSHelper.WriteFile(repFile, "// reps");
            FSHelper.WriteFile(srvFile, "// servers" + Environment.NewLine);
        }

        /// <summary>
        /// Overwrites cm's client.conf with data/client.conf + ext under the current directory,
        /// e.g. ext ".test" reads "data/client.conf.test". Assert.Fail throws, so a missing cm
        /// stops the test before any copy.
        /// </summary>
        public static void CopyClientConfFile(string ext)
        {
            string cmLocation = Cm.GetCmLocation();

            if (cmLocation == null)
                Assert.Fail("cm.exe not found in path");

            string normalConf = Path.Combine(cmLocation, Config.NORMAL_CONF);

            string datadir = Path.Combine(Environment.CurrentDirectory, Config.DATA_DIR);

            File.Copy(Path.Combine(datadir,
                                Config.NORMAL_CONF + ext), normalConf, true);
            // This way we make sure the file is never read-only
            File.SetAttributes(normalConf, FileAttributes.Normal);
        }

        public static string GetFileFromDataFolder(string filename)
        {
            return Path.Combine(
                Path.Combine(Environment.CurrentDirectory, DATA_DIR), 
                filename);
        }

        /// <summary>
        /// Empties cm's client.conf in place. Attributes are cleared first so a read-only file can
        /// still be written.
        /// </summary>
        public static void CleanClientConfFile()
        {
            string cmLocation = Cm.GetCmLocation();

            if (cmLocation == null)
                Assert.Fail("cm.exe not found in path");

            string normalConf = Path.Combine(cmLocation, Config.NORMAL_CONF);

            File.SetAttributes(normalConf, FileAttributes.Normal);

            FSHelper.WriteFile(normalConf, string.Empty);
        }

        /// <summary>
        /// The mere existence of .plastic/plastic.merges under the workspace root counts as pending
        /// merge links.
        /// </summary>
        public static bool HasPendingMergeLinks(string wkPath)
        {
            return File.Exists(Path.Combine(Path.Combine(wkPath, PLASTIC_WK_DIR), MERGES_FILE));
        }
    }
}
