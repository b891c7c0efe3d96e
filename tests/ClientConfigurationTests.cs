/*
 * Checks the static ClientConfiguration helpers that write and edit a client configuration file by
 * reading back the raw text they leave. Each test starts from a default configuration saved to a
 * fresh temporary file in SetUp, and TearDown deletes that file. The Conf property rereads the
 * file on every use, so each assertion sees the result of the latest edit. The assertions match
 * exact element text, including elements written side by side with nothing between them. The Count
 * helper checks that repeated edits replace an entry instead of adding another.
 */
using System.IO;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class ClientConfigurationTests
    {
        string mConfPath;

        [SetUp]
        public void SetUp()
        {
            // GetTempFileName creates a new empty file with a unique name, so tests never share a
            // configuration file.
            mConfPath = Path.GetTempFileName();
            ClientConfiguration.SaveDetaultClientConf(mConfPath, "localhost:8084",
                ClientConfiguration.WorkingModes.UPWorkingMode, "tester:secret");
        }

        [TearDown]
        public void TearDown()
        {
            File.Delete(mConfPath);
        }

        string Conf
        {
            // Not cached on purpose: a cached copy would hide the edits made between assertions.
            get { return File.ReadAllText(mConfPath); }
        }

        [Test]
        public void DefaultConfigurationHoldsModeUserAndFlags()
        {
            StringAssert.Contains("<WorkingMode>UPWorkingMode</WorkingMode>", Conf);
            StringAssert.Contains("<SecurityConfig>tester:secret</SecurityConfig>", Conf);
            StringAssert.Contains("<SetFilesAsReadOnly>yes</SetFilesAsReadOnly>", Conf);
            StringAssert.Contains("<FIPSCompliant>false</FIPSCompliant>", Conf);
            Assert.IsTrue(TestHelper.OpenXMLContent(mConfPath));
        }

        [Test]
        public void ChangesKeepWorkingModeUserAndDiffTool()
        {
            ClientConfiguration.ChangeTxtDiffTool(mConfPath, "mydiff @sourcefile");
            ClientConfiguration.ChangeSetFilesAsReadOnly(mConfPath, "no");

            StringAssert.Contains("<SetFilesAsReadOnly>no</SetFilesAsReadOnly>", Conf);
            StringAssert.Contains("<WorkingMode>UPWorkingMode</WorkingMode>", Conf);
            StringAssert.Contains("<SecurityConfig>tester:secret</SecurityConfig>", Conf);
            StringAssert.Contains("<Tools><string>mydiff @sourcefile</string></Tools>", Conf);

            // An unrecognized value such as "maybe" is expected to leave the stored "no" in place.
            ClientConfiguration.ChangeSetFilesAsReadOnly(mConfPath, "maybe");
            StringAssert.Contains("<SetFilesAsReadOnly>no</SetFilesAsReadOnly>", Conf);

            ClientConfiguration.SetAutoEolConversion(mConfPath, ClientConfiguration.AutoEolConversion.CRLF);
            StringAssert.Contains("<AutoEolConversion>CRLF</AutoEolConversion>", Conf);
            // A later, unrelated edit must not drop the diff tool set earlier.
            StringAssert.Contains("mydiff @sourcefile", Conf);
        }

        [Test]
        public void AuthenticationModeIsParsedIgnoringCase()
        {
            // The mode name is given in lower case but is expected back in the enum's own casing,
            // LDAPWorkingMode.
            ClientConfiguration.ChangeAuthenticationMode(mConfPath, "ldapworkingmode", "other:pw");

            StringAssert.Contains("<WorkingMode>LDAPWorkingMode</WorkingMode>", Conf);
            StringAssert.Contains("<SecurityConfig>other:pw</SecurityConfig>", Conf);
        }

        [Test]
        public void EntriesAreReplacedNotRepeated()
        {
            ClientConfiguration.ChangeMergeWithPendingChanges(mConfPath, "yes");
            ClientConfiguration.ChangeMergeWithPendingChanges(mConfPath, "no");
            Assert.AreEqual(1, Count(Conf, "<MergeWithPendingChanges>"));
            StringAssert.Contains("<MergeWithPendingChanges>no</MergeWithPendingChanges>", Conf);

            ClientConfiguration.EnableServerSideMerge(mConfPath);
            ClientConfiguration.EnableServerSideMerge(mConfPath);
            // Enabling twice must still leave a single element.
            Assert.AreEqual(1, Count(Conf, "<ServerSideMergeEnabled>yes</ServerSideMergeEnabled>"));

            // The file is edited by hand so that the element already exists with "no"; enabling
            // must then flip that value, not only add a missing element.
            File.WriteAllText(mConfPath, Conf.Replace(
                "<ServerSideMergeEnabled>yes<", "<ServerSideMergeEnabled>no<"));
            ClientConfiguration.EnableServerSideMerge(mConfPath);
            StringAssert.Contains("<ServerSideMergeEnabled>yes</ServerSideMergeEnabled>", Conf);
        }

        [Test]
        public void MergeToolsAndCacheServer()
        {
            ClientConfiguration.EnableAutoSaveMerge(mConfPath);
            // The merge tool's command line is expected to end with -as after the merge type
            // argument.
            StringAssert.Contains("-m=\"@mergetype\" -as</string>", Conf);

            ClientConfiguration.RemoveTxtMergetool(mConfPath);
            // Only the binary merge tool entry should remain.
            Assert.AreEqual(1, Count(Conf, "<MergeToolData>"));
            StringAssert.Contains("<string>binmergetool", Conf);

            ClientConfiguration.SetCacheServer(mConfPath, "proxy:8085");
            // The cache server element is expected to sit right after the Language element.
            StringAssert.Contains("<Language>en</Language><CacheServer>proxy:8085</CacheServer>", Conf);

            ClientConfiguration.ChangeUpdateSetsRepositoryFileDate(mConfPath, true);
            // The bool is written with .NET's ToString casing, "True".
            StringAssert.Contains("<SetRevisionFileDate>True</SetRevisionFileDate>", Conf);
            // The switch action still has its default None here, before the next call changes it
            // to Warn.
            StringAssert.Contains("<PendingChangesOnSwitchAction>None</PendingChangesOnSwitchAction>", Conf);

            ClientConfiguration.SetSwitchPengingChangesAction(mConfPath, ClientConfiguration.Action.Warn);
            StringAssert.Contains("<PendingChangesOnSwitchAction>Warn</PendingChangesOnSwitchAction>", Conf);

            ClientConfiguration.ChangeCheckContentForChanged(mConfPath, "yes");
            StringAssert.Contains("<CheckFileContentForChanged>yes</CheckFileContentForChanged>", Conf);
        }

        static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences from the length lost when they are removed: text
            // "<a>x<a>" with part "<a>" goes from 7 to 1 characters, and (7 - 1) / 3 = 2. The part
            // must not be empty.
            return (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
        }
    }
}
