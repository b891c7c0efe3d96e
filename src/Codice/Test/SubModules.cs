/*
 * Adjusts repository and table names for test runs set up as a submodule suite. A run counts as
 * one when the PNUnit user value submodules is present, whatever its value. In that case
 * repository names get a parent repository and slash in front and table names get mod1_ in front;
 * otherwise names are returned unchanged.
 */
using System;
using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test
{
    public static class SubModules
    {
        public static bool IsSubmoduleSuite()
        {
            string submodulesType = PNUnitServices.Get().GetUserValue(SUBMODULES_KEY);

            return submodulesType != null;
        }

        public static string GetRepoName(
            string repname)
        {
            //as the repname is a fullspec this method 
            //assumes that it is a submodule

            if (IsSubmodule(repname))
                return repname;

            // For example, in a submodule suite "rep1" becomes "default/rep1".
            return GetRepoName("default", repname);
        }

        public static string GetRepoName(
            string parentRepName,
            string repname)
        {
            if (!IsSubmoduleSuite())
                return repname;

            return string.Format("{0}/{1}", parentRepName, repname);
        }

        public static string GetParentRepoName(
            string subModuleFullSpec)
        {
            if (!IsSubmoduleSuite())
                return subModuleFullSpec;

            // Keeps the text before the first slash, so "default/rep1" gives "default"; a spec
            // without a slash is returned whole.
            return subModuleFullSpec.Split('/')[0];
        }

        static bool IsSubmodule(string repname)
        {
            return repname.Contains("/");
        }

        public static string GetTableName(string tableName)
        {
            if (IsSubmoduleSuite())
                return "mod1_" + tableName;

            return tableName;
        }

        const string SUBMODULES_KEY = "submodules";
    }
}
