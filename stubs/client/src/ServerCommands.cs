/*
 * Stand-in for the version-control client (an outside host this machine lacks): the commands on
 * the server's users, owners and repositories, and the client's configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CmStandIn
{
    static class ServerCommands
    {
        internal static int GetConfig(Context c)
        {
            string key = c.Positionals.Count > 0 ? c.Positionals[0] : string.Empty;
            if (key.ToLowerInvariant() != "setfileasreadonly")
                throw new CmException(string.Format("Unknown configuration key '{0}'.", key));

            string confPath = Path.Combine(Store.ClientDir, "client.conf");
            string value = "no";

            if (File.Exists(confPath))
            {
                Match match = Regex.Match(File.ReadAllText(confPath),
                    "<SetFilesAsReadOnly>(.*?)</SetFilesAsReadOnly>");
                if (match.Success)
                    value = match.Groups[1].Value.Trim();
            }

            c.WriteLine(value);
            return 0;
        }

        internal static string CurrentUser
        {
            get { return Environment.UserName; }
        }

        internal static int WhoAmI(Context c)
        {
            if (!c.Flag("--seid"))
            {
                c.WriteLine(CurrentUser);
                return 0;
            }

            foreach (string line in File.ReadAllLines("/proc/self/status"))
            {
                if (!line.StartsWith("Uid:"))
                    continue;

                c.WriteLine("UID:{0}", line.Substring(4).Trim().Split('\t', ' ')[0]);
                return 0;
            }

            throw new CmException("The user's id cannot be read.");
        }

        // The machine's accounts, in the order the system lists them.
        static List<string> GetMachineUsers()
        {
            List<string> result = new List<string>();
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string name = line.Split(':')[0].Trim();
                if (name != string.Empty && !name.StartsWith("#") && !result.Contains(name))
                    result.Add(name);
            }

            if (!result.Contains(CurrentUser))
                result.Add(CurrentUser);

            return result;
        }

        internal static int ListUsers(Context c)
        {
            ServerState server = Store.OpenServer();

            foreach (string user in GetMachineUsers())
                if (!server.DeactivatedUsers.Contains(user))
                    c.WriteLine(user);

            return 0;
        }

        internal static int ActivateUser(Context c, bool bActivate)
        {
            ServerState server = Store.OpenServer();
            List<string> positionals = c.Positionals;
            if (positionals.Count == 0)
                throw new CmException("A user name is needed.");

            string user = positionals[0];
            string owner = GetOwner(server, "repserver:" + c.Wks);
            if (owner != CurrentUser)
                throw new CmException(string.Format(
                    "The user {0} is not the owner of the server ({1}): permission denied.",
                    CurrentUser, owner));

            if (bActivate)
            {
                if (!server.DeactivatedUsers.Remove(user))
                    throw new CmException(string.Format("The user {0} is already active.", user));
            }
            else
            {
                if (!c.Flag("--nosolveuser") && !GetMachineUsers().Contains(user))
                    throw new CmException(string.Format("The user {0} cannot be found.", user));

                if (server.DeactivatedUsers.Contains(user))
                    throw new CmException(string.Format("The user {0} is already deactivated.", user));

                server.DeactivatedUsers.Add(user);
            }

            Store.SaveServer(server);
            c.WriteLine("User {0} {1}.", user, bActivate ? "activated" : "deactivated");
            return 0;
        }

        static string GetOwner(ServerState server, string spec)
        {
            if (server.DefaultOwner == null)
                server.DefaultOwner = CurrentUser;

            string owner;
            return server.Owners.TryGetValue(spec, out owner) ? owner : server.DefaultOwner;
        }

        internal static int SetOwner(Context c)
        {
            ServerState server = Store.OpenServer();
            string user = c.Option("-user");
            List<string> positionals = c.Positionals;
            if (string.IsNullOrEmpty(user) || positionals.Count == 0)
                throw new CmException("Usage: cm sto -user=<user> <spec>");

            GetOwner(server, positionals[0]);
            server.Owners[positionals[0]] = user;
            Store.SaveServer(server);
            return 0;
        }

        internal static int ShowOwner(Context c)
        {
            ServerState server = Store.OpenServer();
            List<string> positionals = c.Positionals;
            if (positionals.Count == 0)
                throw new CmException("Usage: cm so <spec>");

            string spec = positionals[0];

            c.WriteLine("{0} {1}", spec, GetOwner(server, spec));
            Store.SaveServer(server);
            return 0;
        }

        internal static int Acl(Context c)
        {
            ServerState server = Store.OpenServer();
            string user = c.Option("-user");
            string allowed = c.Option("-allowed");
            List<string> positionals = c.Positionals;
            if (user == null || allowed == null || positionals.Count == 0)
                throw new CmException("Usage: cm acl -user=<user> -allowed=<+|-permission> <spec>");

            // This stub only appends the entry as text to the saved server state, while the real
            // acl command sets permissions that the server then enforces.
            server.Acls.Add(string.Format("{0} {1} {2}", positionals[0], user, allowed));
            Store.SaveServer(server);
            return 0;
        }

        internal static int Query(Context c)
        {
            if (c.Positionals.Count == 0)
                throw new CmException("Usage: cm q \"<query>\"");

            return 0;
        }

        internal static int MakeRepository(Context c)
        {
            List<string> positionals = c.Positionals;
            if (positionals.Count < 2)
                throw new CmException("Usage: cm mkrep <server> <name>");

            ServerState server = Store.OpenServer();
            string name = Names.Repository(positionals[1]);
            if (server.Repositories.ContainsKey(name))
                throw new CmException(string.Format("The repository {0} already exists.", name));

            Repository repository = new Repository();
            repository.Name = name;
            repository.Server = positionals[0];

            Changeset first = new Changeset();
            first.Id = 0;
            first.Guid = Guid.NewGuid();
            first.Branch = "/main";
            first.Parent = -1;
            first.Comment = "Root dir";
            first.Owner = CurrentUser;
            repository.Changesets.Add(first);

            Branch main = new Branch();
            main.Name = "/main";
            repository.Branches[main.Name] = main;

            server.Repositories[name] = repository;
            Store.SaveServer(server);

            c.WriteLine("Repository {0} has been created on {1}.", name, repository.Server);
            return 0;
        }

        internal static int MakeBranch(Context c)
        {
            List<string> positionals = c.Positionals;
            string changeset = c.Option("--changeset");
            if (positionals.Count == 0)
                throw new CmException("Usage: cm mkbr <branch> [--changeset=<id>]");

            Wk wk = Wk.Open(c.Dir);
            string name = Names.Branch(positionals[0]);
            if (wk.Rep.Branches.ContainsKey(name))
                throw new CmException(string.Format("The branch {0} already exists.", name));

            Branch branch = new Branch();
            branch.Name = name;
            branch.Base = changeset == null ? wk.State.Changeset : long.Parse(changeset);
            branch.Head = wk.Rep.GetChangeset(branch.Base).Id;
            wk.Rep.Branches[name] = branch;
            Store.SaveServer(wk.Server);

            c.WriteLine("Branch br:{0} has been created from cs:{1}.", name, branch.Base);
            return 0;
        }
    }
}
