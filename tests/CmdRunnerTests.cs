using System.IO;

using NUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class CmdRunnerTests : CmFixture
    {
        [Test]
        public void ShellRunsCommandsThroughOutputFiles()
        {
            string wkPath = NewWorkspace();
            AddAndCheckin(wkPath, "a.txt", "a");

            string output = CmdRunner.ExecuteCommandWithStringResult("cm status --nochanges", wkPath);
            StringAssert.StartsWith("cs:1@", output);
            Assert.IsNotNull(CmdRunner.GetCmProcess(), "the shell stays up between commands");

            string error;
            Assert.AreEqual(1, CmdRunner.ExecuteCommandGetResultOutputAndError(
                "cm add missing.txt", wkPath, out output, out error));
            StringAssert.Contains("does not exist", output);
        }
    }
}
