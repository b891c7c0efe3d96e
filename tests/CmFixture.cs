using System;
using System.Collections;
using System.IO;

using NUnit.Framework;
using PNUnit.Framework;

namespace Codice.Test.Tests
{
    // Runs each test as the runner would: a test started in the runner stand-in, with a fresh work
    // folder and the server name as params, and cm found through the client_path user value.
    public abstract class CmFixture
    {
        protected const string SERVER = "localhost:8084";

        protected string mWkBasePath;

        [SetUp]
        public void StartTest()
        {
            mWkBasePath = Path.Combine(Path.GetTempPath(), "cmtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mWkBasePath);

            Hashtable userValues = new Hashtable();
            userValues["client_path"] = ClientPath;
            AddUserValues(userValues);

            PNUnitServices.Start(TestContext.CurrentContext.Test.Name,
                new string[] { mWkBasePath, SERVER }, userValues);
        }

        [TearDown]
        public void FinishTest()
        {
            CmdRunner.TerminateShell();
            PNUnitServices.Finish();

            try
            {
                FSHelper.DeleteCommonDirectory(mWkBasePath);
            }
            catch (IOException)
            {
            }
        }

        protected virtual void AddUserValues(Hashtable userValues)
        {
        }

        internal static string ClientPath
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(CmFixture).Assembly.Location);
                while (!File.Exists(Path.Combine(dir, "stubs/client/cm")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs/client");
            }
        }

        protected static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A new repository and a workspace on its /main branch; returns the workspace path.
        protected string NewWorkspace(out string repName)
        {
            repName = NewName("rep");
            return Workspace.CreateRepAndWorkspaceWithSelector(NewName("wk"), SERVER, SERVER,
                mWkBasePath, repName, new SelectorGenerator(SelectorTypes.SELECTOR, repName));
        }

        protected string NewWorkspace()
        {
            string repName;
            return NewWorkspace(out repName);
        }

        // Another workspace on a repository's /main branch, loaded with its head.
        protected string SecondWorkspace(string repName)
        {
            return Workspace.CreateWorkspaceWithSelector(NewName("wk"), SERVER, mWkBasePath,
                new SelectorGenerator(SelectorTypes.SELECTOR, repName));
        }

        // Runs an action with the console captured, and returns what it printed.
        protected static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return captured.ToString();
        }

        protected static void AddAndCheckin(string wkPath, string file, string content)
        {
            FSHelper.WriteFile(Path.Combine(wkPath, file), content);
            CmdRunner.ExecuteCommand(string.Format("cm add {0} -wks={1}", file, SERVER), wkPath);
            CmdRunner.ExecuteCommand(string.Format("cm ci -wks={0}", SERVER), wkPath);
        }
    }
}
