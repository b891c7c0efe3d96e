/*
 * Declares shared test types: an enum for how an item differs between source and destination,
 * three delegate signatures for running distributed, load and regular tests, and an enum of
 * testing users.
 */
namespace Codice.Test
{
    public enum EnumComparationDifferenceType
    {
        OnlyOnSource,
        OnlyOnDestination,
        Differents
    }

    public delegate void ExecuteDistributedTestDelegate(string testName,
               string repservername1,
               string repservername2,
               string wkbasepath);

    public delegate void ExecuteLoadTestDelegate(string wkpath,
               string wkservername,
               int beginrank,
               int endrank);

    public delegate void ExecuteTestDelegate(string testName,
               string repservername,
               string wkservername,
               string wkbasepath);

    public enum LDAPTestingUser
    {
        Tester,
        Testing1,
        Testing2,
        Testing3
    }
}
