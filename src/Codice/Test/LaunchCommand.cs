/*
 * Says how cm is started: the client folder to use (empty: cm is found on the PATH) and the
 * command that starts cm's shell. Both come from the runner's user values "client_path" and
 * "cm_shell_command". The shell command is a template: [CLIENTPATH] stands for the client folder
 * and [GENDATESTAMP] for the time the shell starts.
 */
using System.IO;

using PNUnit.Framework;

namespace Codice.Test
{
    public class LaunchCommand
    {
        public static LaunchCommand Get()
        {
            return mInstance;
        }

        public string GetClientPath()
        {
            string clientPath = GetUserValue(CLIENT_PATH_KEY);

            return clientPath == null ? string.Empty : clientPath;
        }

        public string GetCmShellCommand()
        {
            string shellCommand = GetUserValue(CM_SHELL_COMMAND_KEY);

            if (!string.IsNullOrEmpty(shellCommand))
                return shellCommand;

            if (GetClientPath() == string.Empty)
                return DEFAULT_SHELL_COMMAND;

            return Path.Combine(CLIENT_PATH_TAG, DEFAULT_SHELL_COMMAND);
        }

        static string GetUserValue(string key)
        {
            if (!PNUnitServices.Ready())
                return null;

            return PNUnitServices.Get().GetUserValue(key);
        }

        static LaunchCommand mInstance = new LaunchCommand();

        const string CLIENT_PATH_KEY = "client_path";
        const string CM_SHELL_COMMAND_KEY = "cm_shell_command";
        const string CLIENT_PATH_TAG = "[CLIENTPATH]";
        const string DEFAULT_SHELL_COMMAND = "cm shell";
    }
}
