/*
 * Holds one difference found by FolderComparator: the entry's relative path, a message that is
 * empty when the entry exists on one side only, and the difference kind.
 */
using System;
namespace Codice.Test
{
    public class FolderComparationResult
    {
        public FolderComparationResult(
           string itemName, string msg, EnumComparationDifferenceType type)
        {
            ItemName = itemName;
            DifferenceMsg = msg;
            Type = type;
        }

        public string ItemName;
        public string DifferenceMsg;
        public EnumComparationDifferenceType Type;
    }
}
