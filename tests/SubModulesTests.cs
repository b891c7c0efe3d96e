/*
 * Checks how repository and table names are rewritten depending on whether the current suite was
 * started with the "submodules" user value. The value set in PNUnitServices.Start decides
 * IsSubmoduleSuite, which then switches each naming helper between prefixing names and returning
 * them as given.
 */
using System.Collections;

using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test.Tests
{
    [TestFixture]
    public class SubModulesTests
    {
        [TearDown]
        public void TearDown()
        {
            // Finishing after each test lets the next Start begin from its own user values.
            PNUnitServices.Finish();
        }

        [Test]
        public void SubmoduleSuiteNamesRepositoriesUnderTheParent()
        {
            Hashtable userValues = new Hashtable();
            userValues["submodules"] = "yes";
            PNUnitServices.Start("submodules", new string[0], userValues);

            Assert.IsTrue(SubModules.IsSubmoduleSuite());
            // A bare name gets the "default/" prefix, a name with a slash is kept, the parent is
            // the part before the slash, and tables get "mod1_".
            Assert.AreEqual("default/rep", SubModules.GetRepoName("rep"));
            Assert.AreEqual("parent/rep", SubModules.GetRepoName("parent/rep"));
            Assert.AreEqual("parent", SubModules.GetParentRepoName("parent/rep"));
            Assert.AreEqual("mod1_table", SubModules.GetTableName("table"));
        }

        [Test]
        public void PlainSuiteKeepsNames()
        {
            PNUnitServices.Start("plain", new string[0], new Hashtable());

            Assert.IsFalse(SubModules.IsSubmoduleSuite());
            // Outside a submodule suite, the two-argument form returns just "rep", and the parent
            // lookup returns the name unchanged.
            Assert.AreEqual("rep", SubModules.GetRepoName("default", "rep"));
            Assert.AreEqual("parent/rep", SubModules.GetParentRepoName("parent/rep"));
            Assert.AreEqual("table", SubModules.GetTableName("table"));
        }
    }
}
