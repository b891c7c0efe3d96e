/*
 * Creates repositories for tests through `cm mkrep`, run from the workspace base path.
 */
namespace Codice.Test
{
    public class Repository
    {
        public static void CreateRepository(string repservername, string wkservername,
            string wkbasepath, string repname)
        {
            CmdRunner.ExecuteCommand(string.Format("cm mkrep {0} {1} -wks={2}",
                repservername, repname, wkservername), wkbasepath);
        }
    }
}
