namespace CmStandIn
{
    static class MergeCommand
    {
        internal static int Run(Context c)
        {
            throw new CmException("merge is not available yet.");
        }
    }
}
