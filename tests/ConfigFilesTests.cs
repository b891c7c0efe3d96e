/*
 * Checks the helpers that move configuration aside and put it back: the global configuration
 * folder and the file-types file in the configuration directory, and backups of remoting.conf in a
 * chosen folder. The first test plants its own files, then saves, changes and restores them, and
 * removes only what it created. The second test works in a throwaway temp folder.
 */
using System.IO;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class ConfigFilesTests
    {
        [Test]
        public void GlobalConfigAndFileTypesAreBackedUpAndRestored()
        {
            string configDir = Config.GetConfigurationDirectory();
            // Recorded before anything is created, so the finally block knows whether to remove
            // the whole directory or only the two planted items.
            bool bExisted = Directory.Exists(configDir);
            string globalConfig = Path.Combine(configDir, "globalconfig");
            string fileTypes = Path.Combine(configDir, "filetypes.conf");
            // Assume rather than Assert: if the user already has either item, the test is reported
            // inconclusive instead of overwriting and later deleting real configuration.
            Assume.That(!Directory.Exists(globalConfig) && !File.Exists(fileTypes), "the user has a configuration");

            Directory.CreateDirectory(globalConfig);
            File.WriteAllText(Path.Combine(globalConfig, "rules.conf"), "rules");
            File.WriteAllText(fileTypes, "*.txt:txt");
            try
            {
                Config.SaveGlobalConfigurationDirectory();
                // Saving moves the folder away rather than copying it, so the folder must be gone
                // until the restore.
                Assert.IsFalse(Directory.Exists(globalConfig));
                Config.RestoreGlobalConfigurationDirectory();
                Assert.AreEqual("rules", File.ReadAllText(Path.Combine(globalConfig, "rules.conf")));

                Config.SaveFileTypesFile();
                Config.SetFileTypesFile("*.bin:bin");
                // The check only requires the written content to begin with the given rules.
                StringAssert.StartsWith("*.bin:bin", File.ReadAllText(fileTypes));
                Config.RestoreFileTypesFile();
                Assert.AreEqual("*.txt:txt", File.ReadAllText(fileTypes));
            }
            finally
            {
                if (bExisted)
                {
                    Directory.Delete(globalConfig, true);
                    File.Delete(fileTypes);
                }
                else
                {
                    Directory.Delete(configDir, true);
                }
            }
        }

        [Test]
        public void ConfigFileBackupsAreForcedBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "conf-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // With no remoting.conf in the folder there is nothing to back up, and the
                // returned path is the empty string.
                Assert.AreEqual(string.Empty, Config.SaveRemotingConfAndGetBackupFile(dir));

                string remoting = Path.Combine(dir, "remoting.conf");
                File.WriteAllText(remoting, "original");
                string backup = Config.SaveRemotingConfAndGetBackupFile(dir);
                File.WriteAllText(remoting, "changed");

                // A forced restore puts the backup's content back over the changed file and then
                // removes the backup.
                Config.RestoreConfigFileForced(remoting, backup);
                Assert.AreEqual("original", File.ReadAllText(remoting));
                Assert.IsFalse(File.Exists(backup));
                // This check has nothing to do with the backups; it only requires the returned
                // path to end in a data folder entry for the name.
                StringAssert.EndsWith(Path.Combine("data", "x.conf"), Config.GetFileFromDataFolder("x.conf"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
