/*
 * Rewrites the client configuration file that tests run against, in one of two ways. Some methods
 * rebuild the file from the CLIENT_CONF_CONTENT template: they read the working mode and
 * SecurityConfig back from the current file, fill the template's numbered placeholders through
 * GetClientConfContent, and write the result with ReplaceClientConfiguration. Settings these
 * methods do not pass are reset to the values they hard-code, and only some of them carry over the
 * existing DiffTools block. Other methods patch the existing text in place, finding tags by plain
 * string search, so they depend on the exact spelling the template writes. Every write first calls
 * GetClientConfControl.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NUnit.Framework;

using PNUnit.Framework;

using NUnit.Framework.Constraints;

namespace Codice.Test
{
    public class ClientConfiguration
    {
        const string CLIENT_CONF_FILE = "client.conf";
        /// <summary>
        /// The placeholders are: {0} working mode, {1} SecurityConfig (user info), {2}
        /// SetRevisionFileDate, {3} SetFilesAsReadOnly, {4} an extra argument appended to both
        /// merge tool command lines, {5} pending-changes action, {6} EOL conversion, {7}
        /// CheckFileContentForChanged, {8} FIPSCompliant and {9} MergeWithPendingChanges. The text
        /// holds no other braces, so string.Format needs no escaping. "localhost:8084" is literal
        /// text that SaveDetaultClientConf swaps for a real server.
        /// </summary>
        const string CLIENT_CONF_CONTENT =
            "<ClientConfigData xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> \r\n" +
            "   <Language>en</Language>\r\n" +
            "   <WorkspaceServer>localhost:8084</WorkspaceServer>\r\n" +
            "   <WorkingMode>{0}</WorkingMode>\r\n" +
            "   <SecurityConfig>{1}</SecurityConfig>\r\n" +
            "   <CurrentWorkspace>c:\\testguiwkspace</CurrentWorkspace>\r\n" +
            "   <MergeTools>\r\n" +
            "       <MergeToolData>\r\n" +
            "           <FileType>enTextFile</FileType>\r\n" +
            "           <FileExtensions>*</FileExtensions>\r\n" +
            "           <Tools>\r\n" +
            "               <string>mergetool -b=\"@basefile\" -bn=\"@basesymbolic\" -bh=\"@basehash\" -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" -sh=\"@sourcehash\" -d=\"@destinationfile\" -dh=\"@destinationhash\" -a -r=\"@output\" -t=\"@filetype\" -i=\"@comparationmethod\" -e=\"@fileencoding\" -m=\"@mergetype\" {4}</string>\r\n" +
            "           </Tools>\r\n" +
            "       </MergeToolData>\r\n" +
            "       <MergeToolData>\r\n" +
            "           <FileType>enBinaryFile</FileType>\r\n" +
            "           <FileExtensions>*</FileExtensions>\r\n" +
            "           <Tools>\r\n" +
            "               <string>binmergetool -b=\"@basefile\" -bn=\"@basesymbolic\" -bh=\"@basehash\" -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" -sh=\"@sourcehash\" -d=\"@destinationfile\" -dh=\"@destinationhash\" -a -r=\"@output\" -m=\"@mergetype\" {4}</string>\r\n" +
            "           </Tools>\r\n" +
            "       </MergeToolData>\r\n" +
            "   </MergeTools>\r\n" +
            "   <DiffTools>\r\n" +
            "       <DiffToolData>\r\n" +
            "           <FileType>enTextFile</FileType>\r\n" +
            "           <FileExtensions>*</FileExtensions>\r\n" +
            "           <Tools>\r\n" +
            "               <string>mergetool -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" -d=\"@destinationfile\" -dn=\"@destinationsymbolic\" -a -t=\"@filetype\" -i=\"@comparationmethod\" -e=\"@fileencoding\" </string>\r\n" +
            "           </Tools>\r\n" +
            "       </DiffToolData>\r\n" +
            "       <DiffToolData>\r\n" +
            "           <FileType>enBinaryFile</FileType>\r\n" +
            "           <FileExtensions>*</FileExtensions>\r\n" +
            "           <Tools>\r\n" +
            "               <string>binmergetool -s=\"@sourcefile\" -sn=\"@sourcesymbolic\" -d=\"@destinationfile\" -dn=\"@destinationsymbolic\"  -a -t=\"@filetype\" -i=\"@comparationmethod\" -e=\"@fileencoding\"</string>\r\n" +
            "           </Tools>\r\n" +
            "       </DiffToolData>\r\n" +
            "   </DiffTools>\r\n" +
            "   <SetRevisionFileDate>{2}</SetRevisionFileDate>\r\n" +
            "   <SetFilesAsReadOnly>{3}</SetFilesAsReadOnly>\r\n"+
            "   <PendingChangesOnSwitchAction>{5}</PendingChangesOnSwitchAction>\r\n" +
            "   <AutoEolConversion>{6}</AutoEolConversion>\r\n" +
            "   <CheckFileContentForChanged>{7}</CheckFileContentForChanged>\r\n" +
            "   <FIPSCompliant>{8}</FIPSCompliant>\r\n" +
            "   <MergeWithPendingChanges>{9}</MergeWithPendingChanges>\r\n" +
            "</ClientConfigData>";

        /// <summary>
        /// Each of these user-info strings joins a user name and the fixed value mPwdtester with
        /// ':'. The later ones use names containing a blank, '#', '@' or '*'. Reading the const
        /// mPwdtester before its declaration is valid because consts are resolved at compile time.
        /// </summary>
        public static string UPCurrentUser = Environment.UserName + ":" + mPwdtester;
        public static string UPUserWithBlankSpaceName = "name surname";
        public static string UPUserWithBlankSpace = UPUserWithBlankSpaceName + ":" + mPwdtester;
        public static string UPUserWithHashName = "#user";
        public static string UPUserWithHash = UPUserWithHashName + ":" + mPwdtester;
        public static string UPUserWithAtName = "@user";
        public static string UPUserWithAt = UPUserWithAtName + ":" + mPwdtester;
        public static string UPUserWithAsteriskName = "*user";
        public static string UPUserWithAsterisk = UPUserWithAsteriskName + ":" + mPwdtester;

        public const string UPUserName = "upuser";
        public const string UPPlainPassword = "tester";
        const string mPwdtester = "eLuAGZhbgiU2jdfG1WMT8g==";
        public const string UPUser           = "upuser:" + mPwdtester;

        public const string UPUser1Name = "user1";
        public const string UPUser1           = "user1:" + mPwdtester;

        public const string UPUser2Name = "user2";
        public const string UPUser2           = "user2:" + mPwdtester;

        public const string UPUser3Name = "user3";
        public const string UPUser3           = "user3:" + mPwdtester;

        public const string UPEc2WindowsUserName = "Administrator";
        public const string UPEc2LinuxUserName = "ec2-user";

        private const string TOOLS_START_KEY = "<Tools>";
        private const string TOOLS_END_KEY = "</Tools>";

        /// <summary>
        /// Member names are written into WorkingMode by string.Format and read back
        /// case-insensitively by GetAuthenticationMode, so renaming a member changes what the file
        /// contains.
        /// </summary>
        public enum WorkingModes
        {
            NameWorkingMode,
            NameIDWorkingMode,
            ADWorkingMode,
            LDAPWorkingMode,
            UPWorkingMode,
            LDAPSunWorkingMode,
        }

        /// <summary>
        /// string.Format writes the member name (None, Warn or Fail) into
        /// PendingChangesOnSwitchAction, not its number.
        /// </summary>
        public enum Action
        {
            None = 0,
            Warn = 1,
            Fail = 2,
        }

        /// <summary>
        /// Also written by name, into AutoEolConversion; for example CRLF appears as "CRLF", not 4.
        /// </summary>
        public enum AutoEolConversion
        {
            None = 0,
            Auto = 1,
            CR = 2,
            LF = 3,
            CRLF = 4,
        }

        public static void ChangeAuthenticationMode(string clientConfPath, string workingMode, string userInfo)
        {
            ChangeAuthenticationMode(clientConfPath, GetAuthenticationMode(workingMode), userInfo);
        }

        public static void SaveDetaultClientConf(
            string clientConfPath,
            string server,
            WorkingModes workingMode,
            string userInfo)
        {
            // Fills the template with defaults and keeps the template's diff tools, then replaces
            // the literal localhost:8084 with the given server. It reads nothing from an existing
            // file, so it also works when no file exists yet.
            string content = GetClientConfContent(
                workingMode, userInfo, "no", "yes", string.Empty, Action.None, AutoEolConversion.None, "no", "no", null);

            ReplaceClientConfiguration(clientConfPath, content.Replace("localhost:8084", server));
        }

        public static void ChangeAuthenticationMode(string clientConfPath, WorkingModes workingMode, string userInfo)
        {
            PNUnitServices.Get().WriteLine(string.Format(
                "Change auth mode. WorkingMode = {0}. UserInfo = {1}", workingMode, userInfo));

            // Rewrites the whole file with default settings, so earlier changes to other entries
            // and to the diff tools are lost.
            SaveClientConf(clientConfPath,
                workingMode, userInfo, "no", "yes", string.Empty, Action.None, AutoEolConversion.None, "no", "no");
        }

        public static WorkingModes GetAuthenticationMode(string workingMode)
        {
            // The parse ignores case, so "upworkingmode" maps to UPWorkingMode. An unknown or
            // empty name throws.
            return (WorkingModes)Enum.Parse(typeof(WorkingModes), workingMode, true);
        }

        public static void ChangeSetFilesAsReadOnly(string clientConfPath, string enable)
        {
            // Any value other than exactly "yes" or "no" is ignored, and the file is left
            // untouched.
            if (enable != "yes" && enable != "no")
                return;

            // Keeps the working mode, SecurityConfig and current DiffTools block. Every other
            // entry is reset, including SetRevisionFileDate to "no".
            string content = GetClientConfContent(
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                "no", enable, string.Empty, Action.None, AutoEolConversion.None, "no", "no",
                GetCurrentDiffToolConf(clientConfPath));

            ReplaceClientConfiguration(clientConfPath, content);
        }

        public static void ChangeUpdateSetsRepositoryFileDate(string clientConfPath, bool enable)
        {
            GetClientConfControl(clientConfPath);

            string currentConfig = GetCurrentDiffToolConf(clientConfPath);

            string content = GetClientConfContent(
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                enable.ToString(), "yes", string.Empty, Action.None, AutoEolConversion.None, "no", "no",
                currentConfig);

            ReplaceClientConfiguration(clientConfPath, content);
        }

        public static void SetCacheServer(string clientConfPath, string proxyLocation)
        {
            GetClientConfControl(clientConfPath);
            string content = string.Empty;
           
            
           
            using (StreamReader sr = new StreamReader(clientConfPath))
             {
                content = sr.ReadToEnd();    
            }
            
           // Adds a CacheServer element right after the Language element by text replacement. A
           // file without exactly "<Language>en</Language>" is written back unchanged, and a
           // second call adds a second CacheServer element.
           content = content.Replace("<Language>en</Language>","<Language>en</Language><CacheServer>" + proxyLocation + "</CacheServer>");
            FSHelper.DeleteFile(clientConfPath);
            using (StreamWriter sw = new StreamWriter(clientConfPath))
            {
                sw.Write(content);
            }
           
        }

        public static void EnableAutoSaveMerge(string clientConfPath)
        {
            GetClientConfControl(clientConfPath);
            // Passes "-as" as placeholder {4}, which ends up at the end of both merge tool command
            // lines, and keeps the current MergeWithPendingChanges value. The file's DiffTools
            // block is not carried over.
            SaveClientConf(clientConfPath,
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                "no", "yes", "-as", Action.None, AutoEolConversion.None, "no", GetParamFromClientConf(clientConfPath, "MergeWithPendingChanges"));
        }

        public static void SetSwitchPengingChangesAction(string clientConfPath, Action pendingChangesAction)
        {
            // The action is written by name. Other entries and the diff tools go back to the
            // template defaults.
            SaveClientConf(clientConfPath,
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                "no", "yes", string.Empty, pendingChangesAction, AutoEolConversion.None, "no", "no");
        }

        public static void SetAutoEolConversion(string clientConfPath, AutoEolConversion eolConversion)
        {
            // Unlike SetSwitchPengingChangesAction, this keeps the current DiffTools block while
            // resetting the other entries.
            string content = GetClientConfContent(
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                "no", "yes", string.Empty, Action.None, eolConversion, "no", "no",
                GetCurrentDiffToolConf(clientConfPath));

            ReplaceClientConfiguration(clientConfPath, content);
        }
        public static void ChangeCheckContentForChanged(string clientConfPath, string enable)
        {
            // Same "yes"/"no" guard as ChangeSetFilesAsReadOnly. The value goes to placeholder
            // {7}, and everything else is reset, with the template diff tools.
            if (enable != "yes" && enable != "no")
                return;

            SaveClientConf(clientConfPath,
                GetWorkingMode(clientConfPath),
                GetParamFromClientConf(clientConfPath, "SecurityConfig"),
                "no", "yes", string.Empty, Action.None, AutoEolConversion.None, enable, "no");
        }

        public static void ChangeMergeWithPendingChanges(string clientConfPath, string enable)
        {
            if (enable != "yes" && enable != "no")
                return;

            // Edits only the MergeWithPendingChanges entry of the current text, so every other
            // setting survives. The listed spellings are the only values that count as an existing
            // entry to remove.
            string newContents = SetClientConfXmlEntry(
                        "MergeWithPendingChanges",
                        enable,
                        File.ReadAllText(clientConfPath),
                        new string[] { "yes", "YES", "true", "TRUE", "no", "NO", "false", "FALSE" });


            GetClientConfControl(clientConfPath);

            // Opened with append set to false, so the file is overwritten. The finally block
            // disposes the writer even when Write throws.
            StreamWriter writer = new StreamWriter(clientConfPath, false);

            try
            {
                writer.Write(newContents);
            }
            finally
            {
                if (writer != null)
                    writer.Dispose();
            }
        }

        public static void ChangeTxtDiffTool(string clientConfPath, string diffTool)
        {
            GetClientConfControl(clientConfPath);
            string conf = File.ReadAllText(clientConfPath);

            // Walks the DiffToolData blocks in order and rewrites only the first one whose
            // FileType is enTextFile. If no such block exists, the file is written back unchanged.
            int dataIndex = 0;
            while ((dataIndex = conf.IndexOf("<DiffToolData>", dataIndex)) > -1)
            {
                int dataEnd = conf.IndexOf("</DiffToolData>", dataIndex);
                if (IsTextFileType(conf, dataIndex, dataEnd))
                {
                    conf = ReplaceDiffToolData(conf, diffTool, dataIndex, dataEnd);
                    break;
                }

                // Moves past this block's closing tag so the next search starts after it.
                dataIndex = dataEnd + "</DiffToolData>".Length;
            }

            File.WriteAllText(clientConfPath, conf);
        }

        public static void EnableServerSideMerge(string clientConfPath)
        {
            GetClientConfControl(clientConfPath);
            string conf = File.ReadAllText(clientConfPath);

            int ssmNodeStart = conf.IndexOf("<ServerSideMergeEnabled>");

            // When the element is absent, it is inserted with the value yes just before the
            // closing root tag.
            if (ssmNodeStart == -1)
            {
                conf = conf.Insert(conf.IndexOf("</ClientConfigData>"),
                    "  <ServerSideMergeEnabled>yes</ServerSideMergeEnabled>" + Environment.NewLine);

                File.WriteAllText(clientConfPath, conf);
                return;
            }

            ssmNodeStart += "<ServerSideMergeEnabled>".Length;

            int ssmNodeEnd = conf.IndexOf("</ServerSideMergeEnabled>", ssmNodeStart);

            string ssmValue = conf.Substring(ssmNodeStart, ssmNodeEnd - ssmNodeStart);

            // "yes" or "true" in any letter case already counts as enabled, so nothing is written.
            if (ssmValue.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                ssmValue.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Any other value, such as "no", is cut out and replaced by "yes" in place.
            conf = conf.Remove(ssmNodeStart, ssmNodeEnd - ssmNodeStart);

            conf = conf.Insert(ssmNodeStart, "yes");

            File.WriteAllText(clientConfPath, conf);
        }

        /// <summary>
        /// An entry holding a value that is not in possibleExistingValues stays in place. Example:
        /// with "no" listed and newValue "yes",
        /// "&lt;MergeWithPendingChanges&gt;no&lt;/MergeWithPendingChanges&gt;" disappears and "
        /// &lt;MergeWithPendingChanges&gt;yes&lt;/MergeWithPendingChanges&gt;" plus a newline goes
        /// before "&lt;/ClientConfigData&gt;". With no closing root tag, nothing is added.
        /// </summary>
        static string SetClientConfXmlEntry(
            string configNameKey, string newValue, string originalContents, string[] possibleExistingValues)
        {
            // Every existing entry (empty or with a known value) is removed,
            // then the entry is appended with the new value.

            string tmpValueField = "##TMP##";

            // The self-closing empty form of the tag is removed as well.
            string noVal = "<" + configNameKey + "/>";
            string openTag = "<" + configNameKey + ">";
            string closeTag = "</"+ configNameKey + ">";

            string clientConf = originalContents.Replace(noVal, tmpValueField);

            foreach(string existingValue in possibleExistingValues)
                clientConf = clientConf.Replace(openTag + existingValue + closeTag, tmpValueField);

            clientConf = clientConf.Replace(tmpValueField, string.Empty);

            return clientConf.Replace("</ClientConfigData>", "  "
                + openTag + newValue + closeTag + Environment.NewLine
                + "</ClientConfigData>");
        }

        static void SaveClientConf(
            string clientConfPath,
            WorkingModes workingMode,
            string userInfo,
            string setRevisionFileDate,
            string setFilesAsReadOnly,
            string mergeAutoSave,
            Action pendingChangesAction,
            AutoEolConversion eolConversion,
            string checkContentForChanged,
            string mergeWithPendingChanges)
        {
            // null is passed as the diff tool configuration, so the template's DiffTools block
            // replaces whatever the file had.
            string content = GetClientConfContent(
                workingMode,
                userInfo,
                setRevisionFileDate,
                setFilesAsReadOnly,
                mergeAutoSave,
                pendingChangesAction,
                eolConversion, checkContentForChanged, mergeWithPendingChanges, null);

            ReplaceClientConfiguration(clientConfPath, content);
        }

        static void ReplaceClientConfiguration(string clientConfPath, string content)
        {
            GetClientConfControl(clientConfPath);

            // Overwrites the file. WriteLine adds a newline after the closing root tag.
            using(StreamWriter outfile = new StreamWriter(clientConfPath, false))
            {
                outfile.WriteLine(content);
            }
        }

        static string GetClientConfContent(
            WorkingModes workingMode, 
            string userInfo, 
            string setRevisionFileDate, 
            string setFilesAsReadOnly,
            string mergeAutoSave,
            Action pendingChangesAction,
            AutoEolConversion eolConversion,
            string checkContentForChanged,
            string mergeWithPendingChanges,
            string diffToolConfiguration)
        {
            // {8} comes from TestHelper.IsFIPSSuite as lowercase "true" or "false", so each
            // rebuild follows the running suite instead of a caller's argument.
            string content = string.Format(CLIENT_CONF_CONTENT,
                    workingMode,
                    userInfo,
                    setRevisionFileDate,
                    setFilesAsReadOnly,
                    mergeAutoSave,
                    pendingChangesAction,
                    eolConversion,
                    checkContentForChanged,
                    TestHelper.IsFIPSSuite().ToString().ToLower(),
                    mergeWithPendingChanges);

            // A non-empty diffToolConfiguration takes the place of the template's DiffTools block,
            // as found by GetDiffToolConfiguration. This keeps tools set earlier, for example by
            // ChangeTxtDiffTool.
            return string.IsNullOrEmpty(diffToolConfiguration) ? 
                content : content.Replace(GetDiffToolConfiguration(content), diffToolConfiguration);
        }

        static void GetClientConfControl(string clientConfPath)
        {
            // Ends the command shell that CmdRunner keeps before the file is touched. It then sets
            // the attributes to Normal so a read-only file can be overwritten.
            CmdRunner.TerminateShell();

            if (File.Exists(clientConfPath))
            {
                File.SetAttributes(clientConfPath, FileAttributes.Normal);
            }
        }

        static WorkingModes GetWorkingMode(string clientConfPath)
        {
            string sWorkingMode = GetParamFromClientConf(clientConfPath, "WorkingMode");

            // An empty value, which is also what a failed read returns, falls back to
            // NameWorkingMode.
            if (sWorkingMode == string.Empty)
                return WorkingModes.NameWorkingMode;

            return GetAuthenticationMode(sWorkingMode);
        }

        static string GetParamFromClientConf(string clientConfPath, string param)
        {
            string fileContent = File.ReadAllText(clientConfPath);

            string startKey = "<" + param + ">";
            string endKey = "</" + param + ">";

            // Uses the first occurrence of each tag. Only the Substring call is guarded: a missing
            // close tag makes the length negative, the catch logs and returns an empty string, but
            // a missing file still throws from ReadAllText.
            int startIndex = fileContent.IndexOf(startKey) + startKey.Length;
            int endIndex = fileContent.IndexOf(endKey);

            try
            {
                return fileContent.Substring(startIndex, endIndex - startIndex);
            }
            catch(Exception e)
            {
                PNUnitServices.Get().WriteLine(string.Format("GetParamFromClientConf failed! {0}", e.Message));
                return string.Empty;
            }
        }

        static string GetCurrentDiffToolConf(string clientConfPath)
        {
            // Returns null when there is no file, which GetClientConfContent treats as keeping the
            // template's diff tools.
            if (!File.Exists(clientConfPath))
                return null;

            return GetDiffToolConfiguration(File.ReadAllText(clientConfPath));
        }

        static string GetDiffToolConfiguration(string text)
        {
            int startPosition = text.IndexOf("<DiffTools>");
            int endPosition = text.IndexOf("</DiffTools>");

            if (startPosition == -1 || endPosition == -1)
                return null;

            // The returned text includes both the opening and the closing DiffTools tags, so it
            // can be swapped as a whole.
            return text.Substring(startPosition, endPosition - startPosition + "</DiffTools>".Length);
        }

        static bool IsTextFileType(string configuration, int dataStartIndex, int dataEndIndex)
        {
            // The search starts at the block start and may find a match in a later block, so the
            // index is also checked against the block end.
            int fileTypeIndex = configuration.IndexOf("<FileType>enTextFile</FileType>", dataStartIndex);

            return fileTypeIndex != -1 && fileTypeIndex < dataEndIndex;
        }

        static string ReplaceDiffToolData(string configuration, string diffTool, int dataStartIndex, int dataEndIndex)
        {
            int startToolsIndex = configuration.IndexOf(TOOLS_START_KEY, dataStartIndex);
            // Both Tools tags must lie inside the current block; otherwise the configuration is
            // returned unchanged.
            if (!IsValidToolsIndex(startToolsIndex, dataEndIndex))
                return configuration;

            int elementStart = startToolsIndex + TOOLS_START_KEY.Length;
            int endToolsIndex = configuration.IndexOf(TOOLS_END_KEY, startToolsIndex);

            if (!IsValidToolsIndex(endToolsIndex, dataEndIndex))
                return configuration;

            // Everything between <Tools> and </Tools> is removed and replaced by a single string
            // element. Any other tools listed there are dropped.
            configuration = configuration.Remove(elementStart, endToolsIndex - elementStart);
            return configuration.Insert(elementStart, string.Format("<string>{0}</string>", diffTool));
        }

        static bool IsValidToolsIndex(int toolsIndex, int dataEndIndex)
        {
            return toolsIndex != -1 && toolsIndex < dataEndIndex;
        }

       public static void RemoveTxtMergetool(string clientConfPath)
        {
            GetClientConfControl(clientConfPath);
            string conf = File.ReadAllText(clientConfPath);

            int dataIndex = 0;
            // Removes every MergeToolData block whose FileType is enTextFile. After a removal,
            // dataIndex stays where it was because the following text has shifted into that
            // position.
            while ((dataIndex = conf.IndexOf("<MergeToolData>", dataIndex)) > -1)
            {
                int dataEnd = conf.IndexOf("</MergeToolData>", dataIndex);
                if (!IsTextFileType(conf, dataIndex, dataEnd))
                {
                    dataIndex = dataEnd + "</MergeToolData>".Length;
                    continue;                    
                }

                // Cuts from the opening tag through the closing tag. The indentation before the
                // block remains.
                conf = conf.Remove(dataIndex, 
                    dataEnd - dataIndex + "</MergeToolData>".Length);
            }

            File.WriteAllText(clientConfPath, conf);
        }

    }
}
