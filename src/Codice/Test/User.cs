/*
 * Provides test helpers for user and administrator handling on a server, driven through `cm`
 * commands. Each helper formats a `cm` command and runs it in the workspace path through
 * `CmdRunner`. List output is split by `ResultParser.GetListResults`, and failures surface as
 * NUnit assertion failures. `ActivateUser` and `DeactivateUser` first read the current owner of
 * the repository server with `GetOwner`, then make the current user the owner, run the command,
 * and finally hand ownership back to the saved owner.
 */
using System;
using System.Collections;

using PNUnit.Framework;
using NUnit.Framework;


// Class with some methods related to users management
namespace Codice.Test
{
    public class User
    {
        /// <summary>
        /// Picks a known user other than the one running the commands. `wkservername` is used both
        /// as the server whose users are listed and as the `-wks` target.
        /// </summary>
        public static string GetOtherUserName ( string wkservername, string wkpath )
        {
            String [] current = new String [1] { GetCurrentUser (wkservername, wkpath)};
            return GetOtherUserName (current, wkservername, wkservername, wkpath);
        }

        public static string GetCurrentUser ( string wkservername, string wkpath )
        {
            // Trimmed so that a trailing newline in the command output cannot break the exact
            // comparisons done in `GetOtherUserName` and `IsValidUser`.
            return CmdRunner.ExecuteCommandWithStringResult (String.Format ("cm whoami -wks={0}", wkservername), wkpath).Trim ();
        }

        public static string GetCurrentSeid ( string wkservername, string wkpath )
        {
            return CmdRunner.ExecuteCommandWithStringResult (String.Format ("cm whoami --seid -wks={0}", wkservername), wkpath).Trim ();
        }

        /// <summary>
        /// Excludes both the current user and one other user, so the new administrator is a third
        /// user. The user list therefore needs at least three usable entries, or `GetOtherUserName`
        /// fails the test.
        /// </summary>
        public static void SetValidAdministrator ( string wkservername, string repservername, string wkpath )
        {
            string user = GetCurrentUser (wkservername, wkpath);
            string providedUser = GetOtherUserName (wkservername, wkpath);
            SetValidAdministrator (new String[2] { user, providedUser }, wkservername, repservername, wkpath);
        }

        public static void SetValidAdministrator ( String[] notValidUsers, string wkservername, string repservername, string wkpath )
        {
            string newUser = GetOtherUserName (notValidUsers, repservername, wkservername, wkpath);
            SetAdministrator (newUser, wkservername, repservername, wkpath);
            if (!repservername.Equals (wkservername))
                newUser = GetOtherUserName (notValidUsers, wkservername, wkservername, wkpath);
        }

        /// <summary>
        /// Passes the bare server name, and the method adds the `repserver:` prefix itself. Because
        /// of that, it can hand ownership back to a name returned by
        /// `SetCurrentUserAsAdministrator`.
        /// </summary>
        public static void SetAdministrator ( string user, string wkservername, string repservername, string wkpath )
        {
            PNUnitServices.Get ().WriteLine (String.Format ("Setting user [{0}] as administrator", user));
            CmdRunner.ExecuteCommand (
                            String.Format ("cm sto -user={0} repserver:{1} -wks={2}",
                                 user, repservername, wkservername), wkpath
                            );
        }


        /// <summary>
        /// Scans the users in listing order and returns the first one that has no space and is not
        /// in `notValidUsers`, using exact, case-sensitive matching. Example: users [alice, "x y",
        /// bob] with notValid [alice] gives bob. `Assert.Fail` throws, so the empty-string return
        /// is not reached when the assertion fires.
        /// </summary>
        public static string GetOtherUserName ( String [] notValidUsers, string server, string wkservername, string wkpath )
        {
            Boolean bFind;
            foreach (String user in GetKnownUsers (server, wkservername, wkpath))
            {
                bFind = true;
                // Entries containing a space are never returned.
                if (user.IndexOf (" ") != -1) continue;
                foreach (String notValidUser in notValidUsers)
                {
                    if (user.Equals (notValidUser))
                    {
                        bFind = false;
                        break;
                    }
                }
                if (bFind)
                    return user;
            }
            Assert.Fail ("Not user has been found");
            return String.Empty;
        }


        /// <summary>
        /// The format arguments are out of order on purpose: `{1}` is the listed server and `{0}`
        /// is the workspace server passed to `-wks`.
        /// </summary>
        public static IList GetKnownUsers ( string server, string wkservername, string wkpath )
        {
            String result = CmdRunner.ExecuteCommandWithStringResult (
                String.Format ("cm lu {1} -u -wks={0}", wkservername, server), wkpath);
            return ResultParser.GetListResults (result);
        }


        /// <summary>
        /// Compares against the untrimmed listing entries with exact, case-sensitive equality, and
        /// a null list counts as not found.
        /// </summary>
        public static Boolean IsValidUser ( string user, string server, string wkServerName, string wkPath )
        {
            IList lUsers = GetKnownUsers (server, wkServerName, wkPath);
            if (lUsers == null)
                return false;
            foreach (string knownUser in lUsers)
                if (knownUser.Equals (user))
                    return true;
            return false;
        }


        /// <summary>
        /// `server` is a bare name turned into a repository-server spec. The current user is made
        /// owner before `cm au` runs, and the previous owner is put back afterwards.
        /// </summary>
        public static void ActivateUser ( string user, string server, string wkServerName, string wkPath )
        {
            string reposervername = "repserver:" + server;

            string oldAdmin = SetCurrentAsAdministrator (reposervername, wkServerName, wkPath);
            CmdRunner.ExecuteCommand (
                    String.Format ("cm au {1} -wks={0}", wkServerName, user), wkPath);
            RestoreOldAdministrator (oldAdmin, reposervername, wkServerName, wkPath);
        }


        public static void DeactivateUser ( string user, string server, string wkServerName, string wkPath )
        {
            DeactivateUser (user, false, server, wkServerName, wkPath);
        }

        /// <summary>
        /// When `bNotSolveUser` is false the third format slot stays empty, which leaves an extra
        /// space in the command.
        /// </summary>
        public static void DeactivateUser ( string user, Boolean bNotSolveUser,
                                    String server, String wkServerName, string wkPath )
        {
            string reposervername = "repserver:" + server;

            string oldAdmin = SetCurrentAsAdministrator (reposervername, wkServerName, wkPath);

            string strNotSolveUser = string.Empty;
            if (bNotSolveUser)
                strNotSolveUser = "--nosolveuser";

            CmdRunner.ExecuteCommand (
                      String.Format ("cm du {1} {2} -wks={0}", wkServerName, user, strNotSolveUser),
                      wkPath
                    );

            RestoreOldAdministrator (oldAdmin, reposervername, wkServerName, wkPath);
        }


        /// <summary>
        /// Reads the owner before changing it and returns that previous owner, so the caller can
        /// restore it later with `RestoreOldAdministrator`.
        /// </summary>
        private static string SetCurrentAsAdministrator ( string repServerSpec, string wkServerName, string wkPath )
        {
            string prevAdministrator = GetOwner (repServerSpec, wkServerName, wkPath);

            string currentUser = GetCurrentUser (wkServerName, wkPath);

            SetRepServerAdministrator (currentUser, repServerSpec, wkServerName, wkPath);

            return prevAdministrator;
        }

        private static void RestoreOldAdministrator ( string admin, string repServerSpec, string wkServerName, string wkPath )
        {
            SetRepServerAdministrator (admin, repServerSpec, wkServerName, wkPath);
        }

        /// <summary>
        /// Takes a bare server name and returns the previous owner. Passing that owner to
        /// `SetAdministrator` restores it.
        /// </summary>
        public static string SetCurrentUserAsAdministrator ( string repServer, string wkServerName, string wkPath )
        {
            string repServerSpec = String.Format ("repserver:{0}", repServer);
            return SetCurrentAsAdministrator (repServerSpec, wkServerName, wkPath);
        }

        private static void SetRepServerAdministrator ( String admin, String repServerSpec, String wkServerName, String wkPath )
        {
            CmdRunner.ExecuteCommand (
                          String.Format ("cm sto -user={1} {2} -wks={0}",
                                        wkServerName, admin, repServerSpec),
                          wkPath);
        }

        /// <summary>
        /// Requires `cm so` to produce exactly one output line. The owner is taken as the first
        /// non-empty token after the spec; empty tokens appear when spaces repeat. If no owner is
        /// found, `Assert.IsNotEmpty` fails the test.
        /// </summary>
        public static string GetOwner ( string spec, string wkServerName, string wkPath )
        {
            string result = CmdRunner.ExecuteCommandWithStringResult (
                String.Format ("cm so {1} -wks={0}", wkServerName, spec), wkPath);

            IList listResults = ResultParser.GetListResults (result);
            Assert.AreEqual (1, listResults.Count);
            String s = ((String) listResults [0]).Trim ();

            // In results we have a String with this format: "<spec> <owner>"
            string [] tokens = s.Split (' ');

            string owner = string.Empty;
            for (int i=1; i < tokens.Length; i++)
            {
                if (tokens[i] == null || tokens [i] == string.Empty)
                    continue;
                owner = tokens [i];
                break;
            }

            Assert.IsNotEmpty (owner, "No owner has found for {0}", spec);

            return owner;
        }

        /// <summary>
        /// `isAllowed` true yields `+advancedquery` and false yields `-advancedquery`. The same
        /// `servername` names the repository server, and no `-wks` option is passed.
        /// </summary>
        public static void GrantAdvancedQuery ( string servername, string wkpath, bool isAllowed )
        {
            string user = GetCurrentUser (servername, wkpath);
            string allowed = isAllowed ? "+" : "-";
 
            CmdRunner.ExecuteCommand(String.Format(
                "cm acl -user={0} -allowed={1}advancedquery repserver:{2}",
                user,
                allowed,           
                    servername),
                wkpath);
        }

        public const string ALL_USERS = "all";
    }
}
