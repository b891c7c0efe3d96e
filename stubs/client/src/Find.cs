/*
 * Stand-in for the version-control client (an outside host this machine lacks): `cm find` on
 * changesets, branches and merges, with the conditions and fields the library asks for.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CmStandIn
{
    /// <summary>
    /// Joins the non-option arguments into one query, takes the repository from its "on repository"
    /// clause or else from the workspace, then filters and formats rows for each object type.
    /// </summary>
    static class Find
    {
        internal static int Run(Context c)
        {
            string query = string.Join(" ", c.Args.Skip(1).Where(a => !a.StartsWith("--")));
            string format = c.Option("--format");

            Match onRepository = Regex.Match(query, "on repository '([^']*)'");
            Repository repository = onRepository.Success ?
                Store.OpenServer().GetRepository(onRepository.Groups[1].Value) : Wk.Open(c.Dir).Rep;

            Match where = Regex.Match(query, "where (.+?)(?: on repository|$)");
            string condition = where.Success ? where.Groups[1].Value.Trim() : string.Empty;

            List<string> rows = new List<string>();
            switch (query.Split(' ')[0])
            {
                case "changeset":
                    foreach (Changeset cs in repository.Changesets.Where(cs => Matches(condition, cs)))
                        rows.Add((format ?? "{changesetid} {branch} {owner}")
                            .Replace("{changesetid}", cs.Id.ToString()).Replace("{guid}", cs.Guid.ToString())
                            .Replace("{comment}", cs.Comment).Replace("{parent}", cs.Parent.ToString())
                            .Replace("{branch}", cs.Branch).Replace("{owner}", cs.Owner));
                    break;
                case "branch":
                    Match name = Regex.Match(condition, "name\\s*=\\s*'([^']*)'");
                    foreach (Branch branch in repository.Branches.Values.Where(b =>
                        !name.Success || b.Name == Names.Branch(name.Groups[1].Value)))
                        rows.Add((format ?? "{name}").Replace("{name}", branch.Name)
                            .Replace("{changeset}", branch.Head.ToString()));
                    break;
                case "merge":
                    // Merge rows here ignore both the where condition and --format, unlike the
                    // real client, which applies them.
                    foreach (Merge merge in repository.Merges)
                        rows.Add(string.Format("cs:{0} -> cs:{1}", merge.Source, merge.Destination));
                    break;
                default:
                    throw new CmException(string.Format("Unknown object type in query '{0}'.", query));
            }

            foreach (string row in rows)
                c.WriteLine(row);

            if (!c.Flag("--nototal"))
            {
                c.WriteLine(string.Empty);
                c.WriteLine("Total: {0}", rows.Count);
            }

            return 0;
        }

        static bool Matches(string condition, Changeset cs)
        {
            Match id = Regex.Match(condition, "changesetid\\s*=\\s*(\\d+)");
            if (id.Success && long.Parse(id.Groups[1].Value) != cs.Id)
                return false;

            Match guid = Regex.Match(condition, "guid\\s*=\\s*'([^']*)'");
            return !guid.Success || guid.Groups[1].Value == cs.Guid.ToString();
        }
    }
}
