/*
 * Stand-in for the parallel test runner's services class: the runner is an outside host that this
 * machine lacks. One process runs one test at a time. The host (the example program, the tests)
 * starts a test with Start, giving its name, params and user values, and ends it with Finish.
 * Ready says whether a test runs; Get always answers, with no params and no user values while no
 * test runs. WriteLine prints to the console, barriers return at once (there is no other test
 * machine to wait for), and messages stay in this process: ReceiveMessage answers what
 * ISendMessage last left under the same tag, or null.
 */
using System;
using System.Collections;

namespace PNUnit.Framework
{
    public class PNUnitServices
    {
        public static PNUnitServices Get()
        {
            return mInstance;
        }

        public static bool Ready()
        {
            return mInstance.mTestName != null;
        }

        public static void Start(string testName, string[] testParams, Hashtable userValues)
        {
            mInstance.mTestName = testName;
            mInstance.mTestParams = testParams == null ? new string[0] : testParams;
            mInstance.mUserValues = userValues == null ? new Hashtable() : userValues;
        }

        public static void Finish()
        {
            mInstance.mTestName = null;
            mInstance.mTestParams = new string[0];
            mInstance.mUserValues = new Hashtable();
        }

        public void WriteLine(string s)
        {
            Console.WriteLine(s);
        }

        public string GetUserValue(string key)
        {
            return mUserValues[key] as string;
        }

        public string[] GetTestParams()
        {
            return mTestParams;
        }

        public string GetTestName()
        {
            return mTestName;
        }

        public void InitBarriers()
        {
        }

        public void EnterBarrier(string barrierName)
        {
        }

        public string GetTestStartBarrier()
        {
            return mTestName + START_BARRIER_SUFFIX;
        }

        public string GetTestEndBarrier()
        {
            return mTestName + END_BARRIER_SUFFIX;
        }

        public void SetInfoOSVersion(string osVersion)
        {
            WriteLine(string.Format("Test {0} runs on {1}", mTestName, osVersion));
        }

        public void ISendMessage(string tag, int receivers, object message)
        {
            lock (mMessages)
                mMessages[tag] = message;
        }

        public object ReceiveMessage(string tag)
        {
            lock (mMessages)
                return mMessages[tag];
        }

        static PNUnitServices mInstance = new PNUnitServices();

        string mTestName;
        string[] mTestParams = new string[0];
        Hashtable mUserValues = new Hashtable();
        Hashtable mMessages = new Hashtable();

        const string START_BARRIER_SUFFIX = "_START";
        const string END_BARRIER_SUFFIX = "_END";
    }
}
