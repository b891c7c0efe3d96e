/*
 * Asserts that two workspaces show the same items under a path. It runs `cm ls` in each workspace
 * against the same server, printing name and revision id, parses each line into an `Item` and
 * sorts both lists by name. Then it compares the counts, the names position by position, and the
 * revision ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PNUnit.Framework;
using NUnit.Framework;


namespace Codice.Test
{
    public class WorkspacesComparer
    {
        public WorkspacesComparer ( string server, string wkSrc, string wkDst )
        {
            mWkPathSrc = wkSrc;
            mWkPathDst = wkDst;

            mServer = server;
        }

        public void CompareFolder ( string path )
        {
            CompareFolderWithIgnores ( path, new string[] {} );
        }

        /// <summary>
        /// Sorting first makes the comparison independent of `ls` output order. An ignored name
        /// must still appear at the same position in both lists; only its revision id check is
        /// skipped.
        /// </summary>
        public void CompareFolderWithIgnores ( string path, IList<string> ignores )
        {
            List<Item> listSrc = GetSortedLsOutputForNameAndRevId ( path, mWkPathSrc );
            List<Item> listDst = GetSortedLsOutputForNameAndRevId ( path, mWkPathDst );

            Assert.AreEqual ( listSrc.Count, listDst.Count, "The ls returned different number of items");

            for ( int i = 0; i < listSrc.Count; i++ )
            {
                Assert.AreEqual ( listSrc[i].Name, listDst[i].Name, "The ls returned different item names");
                if ( ignores.Contains ( listSrc[i].Name ) )
                    continue;
                Assert.AreEqual ( listSrc[i].RevId, listDst[i].RevId, "The ls returned different rev ids");
            }
        }

        List<Item> GetSortedLsOutputForNameAndRevId ( string path, string wkPath )
        {
                string result = CmdRunner.ExecuteCommandWithStringResult ( 
                    string.Format("cm ls {0} --format={{name}}#{{revid}} -wks={1}", path, mServer), wkPath );
                IList resultsList = ResultParser.GetListResults ( result );

                List<Item> items = new List<Item>(); 

                foreach ( string item in resultsList )
                {
                    int iSeparator = item.LastIndexOf('#');
                    Item newItem = new Item();
                    newItem.Name = item.Substring(0, iSeparator);
                    // `long.Parse` throws a `FormatException` if the part after the last `#` is not
                    // a whole number.
                    newItem.RevId = long.Parse ( item.Substring(iSeparator + 1) );
                    items.Add(newItem);
                }

                items.Sort();

                return items;
        }
        
        /// <summary>
        /// Orders items by name with culture-sensitive `string.Compare`. Since `List.Sort` is
        /// unstable, items with equal names may end up in either order.
        /// </summary>
        class Item : IComparable
        {
            public int CompareTo(object obj)
            {
                Item otherItem = obj as Item;
                if ( otherItem == null )
                    return -1;

                return string.Compare ( Name, otherItem.Name );
            }

            internal string Name;
            internal long RevId;
        }

        string mServer;

        string mWkPathSrc;
        string mWkPathDst;
    }
}
