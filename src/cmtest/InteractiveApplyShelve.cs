/*
 * Applies a shelve interactively: the shelve id is stored first, then the base runner builds "cm
 * shelve --apply=<id> -wks=<server>" through GetCommand and feeds the scripted answers, running
 * from the workspace path.
 */
namespace cmtest
{
    public class InteractiveApplyShelve : InteractiveCommand
    {
        public string ApplyShelveInteractive(string[] inputs, string wkpath, string shelveId, string wkservername)
        {
            mShelveId = shelveId;
            return Execute(inputs, wkpath, wkservername, false);
        }
       
        protected override string GetCommand(string server)
        {
            string command = string.Format("cm shelve --apply={0} -wks={1}", mShelveId, server);

            PNUnit.Framework.PNUnitServices.Get().WriteLine(
                string.Format("InteractiveApplyShelve going to execute - {0}", command));

            return command;
        }

        string mShelveId = string.Empty;
    }
}
