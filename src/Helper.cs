/*
 * Holds the shared static state and helper routines for a document-archiving client that talks to
 * a business-object server through the CCIObject COM wrapper. Start-up code fills the public
 * fields, GetBaseDir resolves the install directory, and LoadCCIObject opens a session and loads
 * the translation table. After that, the COMTSR, COMQSR, COMFND, SWSTMG and SWSTAD requests can be
 * sent. Every request is an XML string that begins with the header from BuildQueryString, built
 * from UserLoginCode and CompanyId, and every COMTSR reply passes through CheckServerError, which
 * turns an ErrorMessage element into an exception. The XML readers return a default or throw when
 * a node is missing, and WriteLogMessage and SaveDebugFile write into the temp folder when
 * LogRequired or DetailedLogRequired is set.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;
using Microsoft.Win32;
using sysproreportingservices;
using System.Runtime.InteropServices;

namespace BraviVel
{
    /// <summary>
    /// Every member is static, so the fields form one process-wide context: whatever one caller
    /// sets, such as UserCode or CCIObject, every later call in the process sees.
    /// </summary>
    public static class Helper
    {
        #region Private constants

        // DEV_BASE_DIR is a local path to a directory we use for development
        // environments where we can't use the installation paths in the registry
        private const string DevBaseDir = @"C:\RND700\BASE";

        #endregion

        #region Public constants and variables
        /// <summary>
        /// Callers in this class test this flag before each WriteLogMessage call; WriteLogMessage
        /// itself writes regardless of it.
        /// </summary>
        public static bool LogRequired = false;
        /// <summary>
        /// When true, BuildCommandFileName and GetBaseDir use DevBaseDir instead of the relative
        /// settings path and the registry lookup.
        /// </summary>
        public static bool DevEnvironment = false;
        public static bool TimeoutRequired = false;
        public static bool UserIsSYSPROAdmin = false;
        public static bool ModuleInstalled = false;
        /// <summary>
        /// Selects both the CCIObject.ClientServer mode and the 1/0 value sent in the ClientServer
        /// element of InitializeSession.
        /// </summary>
        public static bool ClientServer = false;
        /// <summary>
        /// Gates every SaveDebugFile call in this class, so request XML reaches the temp folder
        /// only when this is true.
        /// </summary>
        public static bool DetailedLogRequired = false;
        public static int UserNum = 0;
        /// <summary>
        /// Incremented before each debug file is written, so the file names carry an increasing
        /// prefix: 1_, 2_, 3_ and so on.
        /// </summary>
        public static int TempFileNum = 0;

        public static string UniqueId = string.Empty;
        /// <summary>
        /// Trimmed and sent as UserName in the credentials block of every request built by
        /// BuildQueryString.
        /// </summary>
        public static string UserLoginCode = string.Empty;
        /// <summary>
        /// Used in the command file name and as OperatorRole in to-do messages, so it has to be set
        /// before either is built.
        /// </summary>
        public static string UserCode = string.Empty;
        public static string UserNetCode = string.Empty;
        public static string UserGroup = string.Empty;
        public static string PrimaryRole = string.Empty;
        public static string UserName = string.Empty;
        /// <summary>
        /// Sent as CompanyID in every request header, and as the CompanyId option of an AC query in
        /// GetAppServerFile.
        /// </summary>
        public static string CompanyId = string.Empty;
        public static string CompanyName = string.Empty;
        /// <summary>
        /// Passed to CCIObject.LoadTranslation once the session is open, so it selects the table
        /// used by Translate.
        /// </summary>
        public static string LanguageCode = string.Empty;
        public static string ShortDateFormat = string.Empty;
        public static string ParentId = string.Empty;
        /// <summary>
        /// PortNumber, IpAddress and Server are only read when LoadCCIObject builds the
        /// InitializeSession XML.
        /// </summary>
        public static string PortNumber = string.Empty;
        public static string IpAddress = string.Empty;
        public static string Server = string.Empty;
        /// <summary>
        /// IniFile and WrkFile go into the IMPACTINI and IMPWRK elements of InitializeSession.
        /// </summary>
        public static string IniFile = string.Empty;
        public static string WrkFile = string.Empty;
        /// <summary>
        /// Receives the value returned by InitializeSession; the code here only writes it to the
        /// log.
        /// </summary>
        public static string SYSPROSession = string.Empty;
        /// <summary>
        /// Set by GetBaseDir to "0" for a plain BaseDir entry or a development run, or to the
        /// single character after "basedir" in the registry value name.
        /// </summary>
        public static string SYSPROInst = string.Empty;
        public static string SYSPROBaseDir = string.Empty;
        /// <summary>
        /// Filled lazily by BuildCommandFileName and never rebuilt once non-empty, so a later
        /// change to UserCode or DevEnvironment does not alter it.
        /// </summary>
        public static string CommandFileName = string.Empty;

        /// <summary>
        /// Stays null until LoadCCIObject runs. Translate checks for null, but every request method
        /// calls CallSYSPRO on it directly.
        /// </summary>
        public static sysproreportingservices.sysproreportingservices CCIObject;

        public static bool UserClosedForm = false;

        #endregion

        #region Public functions
        /// <summary>
        /// Computes the path only on the first call. With UserCode "ADMIN" the result is
        /// .\settings\ADMIN_SRSDoc_ArchiveCommand.txt, which is relative to the current directory,
        /// or C:\RND700\BASE\settings\ADMIN_SRSDoc_ArchiveCommand.txt in a development run.
        /// </summary>
        public static void BuildCommandFileName()
        {
            try
            {
                if (string.IsNullOrEmpty(CommandFileName))
                {
                    // The relative form is assigned first and then replaced when DevEnvironment is
                    // set, so the development path takes precedence.
                    CommandFileName = string.Format(@".\settings\{0}_SRSDoc_ArchiveCommand.txt", UserCode);
                    if (DevEnvironment)
                    {
                        CommandFileName = string.Format(@"{0}\settings\{1}_SRSDoc_ArchiveCommand.txt", DevBaseDir, UserCode);
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Convenience overload that passes an empty ProgramToRun.
        /// </summary>
        public static bool CreateToDoListItem(string Message)
        {
            return CreateToDoListItem(Message, string.Empty);
        }
        
        /// <summary>
        /// Posts an SWSTMG message to the operator's to-do list. It returns true only when the
        /// lower-cased reply contains neither "errordescription" nor "warningdescription". Any
        /// exception, including one from GetSDSActionID, is shown in a message box and gives false,
        /// so this method does not throw.
        /// </summary>
        public static bool CreateToDoListItem(string Message, string ProgramToRun)
        {
            bool ErrorCheck;
            string strActionId;
            StringBuilder xmlPost;
            string strToDoXmlOut;
            try
            {
                if (LogRequired)
                {
                    // This runs before anything is posted, so the text appears in the log even
                    // when the post later fails.
                    WriteLogMessage("Creating to Do list error: " + Message);
                }

                // Get the SDS action id
                strActionId = GetSDSActionID();

                // Build the post message
                xmlPost = new StringBuilder();
                // The message body carries the action id from GetSDSActionID, so the to-do entry
                // is tied to the same action that this class creates or finds.
                xmlPost.Append(BuildQueryString("SWSTMG", "Post"));
                xmlPost.Append(@"<FunctionData>");
                xmlPost.Append(@"<FunctionParameterXmlIn>");
                xmlPost.Append(@"<PostMessages><Parameters>");
                xmlPost.Append(@"<ActionType>A</ActionType>");
                xmlPost.Append(@"<ApplyIfEntireDocumentValid>N</ApplyIfEntireDocumentValid>");
                xmlPost.Append(@"<UseRoleDescription>N</UseRoleDescription>");
                xmlPost.Append(@"</Parameters></PostMessages>");
                xmlPost.Append(@"</FunctionParameterXmlIn>");
                xmlPost.Append(@"<FunctionXMLIn>");
                xmlPost.Append(@"<PostMessages>");
                xmlPost.Append(@"<Message>");
                xmlPost.Append(string.Format(@"<Type>{0}</Type>", "O"));
                xmlPost.Append(string.Format(@"<OperatorRole>{0}</OperatorRole>", UserCode));
                // Date and time come from two separate reads of DateTime.Now, so they could
                // straddle midnight by a fraction of a second.
                xmlPost.Append(string.Format(@"<DateCreated>{0}</DateCreated>", System.DateTime.Now.ToString("yyyy-MM-dd")));
                xmlPost.Append(string.Format(@"<TimeCreated>{0}</TimeCreated>", System.DateTime.Now.ToString("HH:mm:ss.fff")));
                xmlPost.Append(string.Format(@"<Category>{0}</Category>", "S"));
                xmlPost.Append(string.Format(@"<Status>{0}</Status>", 1));
                xmlPost.Append(string.Format(@"<ActionId>{0}</ActionId>", strActionId));
                xmlPost.Append(string.Format(@"<Subject>{0}</Subject>", "SRS Document Archiving"));

                // Change message to remove reference to T3 file error information
                if (Message.StartsWith(@"Message '[Microsoft][ODBC SQL Server Driver][SQL Server]"))
                {
                    // Strips the driver prefix. If "generated on" then appears after position 0,
                    // the text is cut one character before it: "abc generated on x" becomes "abc".
                    Message = Message.Replace(@"Message '[Microsoft][ODBC SQL Server Driver][SQL Server]", "");
                    if (Message.IndexOf("generated on") > 0)
                    {
                        Message = Message.Substring(0, Message.IndexOf("generated on") - 1);
                    }
                }
                // The text is wrapped in CDATA, so XML markup characters in it do not break the
                // post; a "]]>" inside the message would still end the section early.
                xmlPost.Append(string.Format(@"<Message><![CDATA[{0}]]></Message>", Message));
                xmlPost.Append(string.Format(@"<Priority>{0}</Priority>", 4));
                xmlPost.Append(@"</Message>");
                xmlPost.Append(@"</PostMessages>");
                xmlPost.Append(@"</FunctionXMLIn>");
                xmlPost.Append(@"</FunctionData></Report>");

                //Post the message
                strToDoXmlOut = CCIObject.CallSYSPRO(string.Empty, xmlPost.ToString()).ToLower();
                // The reply was lower-cased above, so this test matches ErrorDescription or
                // WarningDescription elements in any letter case.
                ErrorCheck = !strToDoXmlOut.Contains("errordescription") && !strToDoXmlOut.Contains("warningdescription");
            }
            catch (Exception ex)
            {
                StringBuilder ErrMessage = new StringBuilder();
                ErrMessage.Append("An Error occurred creating the archive document and the message could not be posted to the SYSPRO To Do list.");
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append(ex.Message);
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append("Please check the Pending Archive Viewer.");
                MessageBox.Show(ErrMessage.ToString(), "SYSPRO Document Archiving");
                ErrorCheck = false;
            }
            return ErrorCheck;
        }
        
        /// <summary>
        /// Resolves the path through BuildCommandFileName first, so it deletes the same file that
        /// any other user of CommandFileName would see. A missing file is not an error; other I/O
        /// failures propagate.
        /// </summary>
        public static void DeleteCommandFile()
        {
            try
            {
                BuildCommandFileName();
                if (File.Exists(CommandFileName))
                {
                    File.Delete(CommandFileName);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends a COMTSR Delete with Action DF for one pending entry. The parameter hides the
        /// static UniqueId field, so the caller's value is what is sent. Server errors come back as
        /// exceptions from CheckServerError.
        /// </summary>
        public static void DeletePendingFolder(string UniqueId)
        {
            try
            {
                //Build call to SYSPRO COMTSR
                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Delete"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>DF</Action>");
                // The id is inserted without CDATA or escaping, whereas SaveErrorMessage wraps it
                // in CDATA.
                strRetMsg.Append(string.Format(@"<UniqueId>{0}</UniqueId>", UniqueId));
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query to folder xml to the SYSPRO CCI layer
                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_DF_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString()));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a COMQSR Query whose Option block depends on FileType: AC sends Id, Operator and
        /// CompanyId, CT sends DocumentType, and AX, SF and RF send Option1 as a path. Any other
        /// FileType sends the Key with no Option. The raw reply string is returned without passing
        /// through CheckServerError, so the caller has to inspect it.
        /// </summary>
        public static string GetAppServerFile(string FileType, string ClientFileName, string Option1, string Option2)
        {
            string strResult;
            StringBuilder strRetMsg;
            try
            {
                // Build the Server File message
                strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMQSR", "Query"));
                // Every COMQSR and COMFND query in this class sends the same placeholder parameter
                // element.
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><D>try</D></FunctionParameterXmlIn>");
                strRetMsg.Append(@"<FunctionXMLIn><Query><Key>");
                strRetMsg.Append(string.Format(@"<FileType>{0}</FileType>", FileType));
                strRetMsg.Append(@"</Key>");
                switch (FileType)
                {
                    case "AC":
                        // Access control, Option1 = Id, Option2 = Operator
                        strRetMsg.Append(string.Format(@"<Option><Id>{0}</Id>", Option1));
                        strRetMsg.Append(string.Format(@"<Operator>{0}</Operator>", Option2));
                        strRetMsg.Append(string.Format(@"<CompanyId>{0}</CompanyId></Option>", CompanyId));
                        break;

                    case "AX":
                        // Archive file(s), Option1 = Path, Option2 = ''
                        strRetMsg.Append(string.Format(@"<Option><path>{0}</path></Option>", Option1));
                        break;

                    case "CT":
                        // Document Types, Option1 = Document Type, Option2 = ''
                        strRetMsg.Append(string.Format(@"<Option><DocumentType>{0}</DocumentType></Option>", Option1));
                        break;

                    case "SF":
                        // Settings file, Option1 = Document path, Option2 = ''
                        strRetMsg.Append(string.Format(@"<Option><path>{0}</path></Option>", Option1));
                        break;

                    case "RF":
                        // SRS reports or xmlin files, Option1 = Document path + ReportName, Option2 = ''
                        strRetMsg.Append(string.Format(@"<Option><path>{0}</path></Option>", Option1));
                        break;
                }
                strRetMsg.Append(@"</Query></FunctionXMLIn>");
                strRetMsg.Append(@"</FunctionData></Report>");

                //Send query xml to the SYSPRO CCI layer
                if (string.IsNullOrEmpty(ClientFileName))
                {
                    strResult = CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString());
                }
                else
                {
                    string strParam;
                    strParam = "<?xml version='1.0' encoding='Windows-1252'?>";
                    // The name sits in CDATA, so backslashes and spaces in a path pass through
                    // unchanged.
                    strParam += "<test><filename><![CDATA[" + ClientFileName + "]]></filename>";
                    strParam += "<objecttype>f</objecttype>";
                    strParam += "</test>";
                    strResult = CCIObject.CallSYSPRO(strParam, strRetMsg.ToString());
                }
            }
            catch
            {
                throw;
            }
            return strResult;
        }

        /// <summary>
        /// Returns true or throws; it never returns false. A development run takes DevBaseDir with
        /// instance "0". Otherwise it looks for a value under HKLM\Software\SYSPRO\e.net solutions
        /// whose name starts with "basedir" in any case and whose data equals
        /// Application.StartupPath, ignoring case. With no match, it throws.
        /// </summary>
        public static bool GetBaseDir()
        {
            bool ReturnVal;
            RegistryKey rkSyspro;
            string strStartupPath;
            string[] strValueNames;
            try
            {
                if (DevEnvironment)
                {
                    //We're running a development PC so ignore the registry entry
                    if (LogRequired)
                    {
                        WriteLogMessage("Base dir entry ignored");
                    }
                    // Development runs skip the registry entirely, so SYSPROInst is fixed at "0"
                    // to match a plain BaseDir entry.
                    SYSPROInst = "0";
                    SYSPROBaseDir = DevBaseDir;
                    return true;
                }
                else
                {
                    //Get registry entry
                    strStartupPath = Application.StartupPath;
                    if (LogRequired)
                    {
                        WriteLogMessage("Looking for path: " + strStartupPath);
                    }
                    ReturnVal = false;
                    // If the key is missing, ReturnVal stays false and the throw below is reached.
                    rkSyspro = Registry.LocalMachine.OpenSubKey(@"Software\SYSPRO\e.net solutions");
                    if (rkSyspro != null)
                    {
                        if (LogRequired)
                        {
                            WriteLogMessage("Opened e.net solutions registry key");
                        }
                        strValueNames = rkSyspro.GetValueNames();

                        foreach (string strEntry in strValueNames)
                        {
                            // The length check keeps Substring from throwing on value names
                            // shorter than seven characters.
                            if (strEntry.Length >= 7 && string.Compare(strEntry.Substring(0, 7), "basedir", true) == 0)
                            {
                                if (LogRequired)
                                {
                                    WriteLogMessage("Checking basedire entry: " + rkSyspro.GetValue(strEntry).ToString());
                                }

                                // Both sides are compared as whole strings, so a trailing
                                // backslash on one side and not on the other counts as no match.
                                if (string.Compare(rkSyspro.GetValue(strEntry).ToString(), strStartupPath, true) == 0)
                                {
                                    // "BaseDir" gives instance "0", and "BaseDir2" gives "2". Only
                                    // one character is taken, so "BaseDir12" would also give "1".
                                    SYSPROInst = (strEntry.Length == 7 ? "0" : strEntry.Substring(7, 1));
                                    SYSPROBaseDir = rkSyspro.GetValue(strEntry).ToString();
                                    ReturnVal = true;
                                    if (LogRequired)
                                    {
                                        WriteLogMessage("Basedir found");
                                        
                                    }
                                    // The first matching value wins; any later entries pointing at
                                    // the same path are ignored.
                                    break;
                                }
                            }
                        }
                    }
                    if (!ReturnVal)
                    {
                        throw (new Exception("Unable to find a valid BaseDir entry in the registry."));
                    }
                }

                return ReturnVal;
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Returns DefaultValue when aNode is null and FailIfNull is false; a null node with
        /// FailIfNull set throws InvalidProgramException. Otherwise it parses the trimmed attribute
        /// with int.Parse, so " 12 " gives 12 and a non-numeric value raises FormatException.
        /// </summary>
        public static int GetXMLAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, int DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + AttrName + "' value is missing."));
                    }
                }
                return (aNode == null ? DefaultValue : int.Parse(aNode.Attributes.GetNamedItem(AttrName).Value.Trim()));
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Same null handling as the int overload, but it returns the trimmed attribute text
        /// itself.
        /// </summary>
        public static string GetXMLAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + AttrName + "' value is missing."));
                    }
                }
                return (aNode == null ? DefaultValue : aNode.Attributes.GetNamedItem(AttrName).Value.Trim());
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// A present but empty attribute reads as false. Otherwise bool.Parse accepts only "true"
        /// or "false" in any case, so a value such as "Y" throws FormatException.
        /// </summary>
        public static bool GetXMLAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + AttrName + "' value is missing."));
                    }
                }
                string strVal = (aNode == null ? string.Empty : aNode.Attributes.GetNamedItem(AttrName).Value.Trim());
                return (aNode == null ? DefaultValue : bool.Parse(string.IsNullOrEmpty(strVal) ? "false" : strVal));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Evaluates NodePath with XPath against the document. It returns null on no match unless
        /// FailIfNull is set, in which case NodeName is used only to word the exception.
        /// </summary>
        public static XmlNode GetXMLNode(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull)
        {
            try
            {
                if (xmlDoc.SelectSingleNode(NodePath) == null)
                {
                    // Node not found
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + NodeName + "' value is missing."));
                    }
                    // Otherwise return null
                    return null;
                }

                // Found it, return the value
                return xmlDoc.SelectSingleNode(NodePath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// With FailIfNull set, GetXMLNode has already thrown on a miss, so the check below only
        /// matters when FailIfNull is false. The value is the trimmed InnerText passed through
        /// StripCDATA.
        /// </summary>
        public static string GetXMLNodeValue(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                XmlNode aNode = GetXMLNode(xmlDoc, NodePath, NodeName, FailIfNull);
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + NodeName + "' value is missing."));
                    }
                }
                return (aNode == null ? DefaultValue : StripCDATA(aNode.InnerText.Trim()));
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Node-based form of the string reader: a null node returns DefaultValue or throws,
        /// depending on FailIfNull.
        /// </summary>
        public static string GetXMLNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + NodeName + "' value is missing."));
                    }
                }
                return (aNode == null ? DefaultValue : StripCDATA(aNode.InnerText.Trim()));
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Empty text reads as false. Other text must be "true" or "false" in any case, or
        /// bool.Parse throws.
        /// </summary>
        public static bool GetXMLNodeValue(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                XmlNode aNode = GetXMLNode(xmlDoc, NodePath, NodeName, FailIfNull);
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + NodeName + "' value is missing."));
                    }
                }
                string strVal = (aNode == null ? string.Empty : StripCDATA(aNode.InnerText.Trim()));
                return (aNode == null ? DefaultValue : bool.Parse(string.IsNullOrEmpty(strVal) ? "false" : strVal));
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Node-based boolean reader with the same rules as the document-based one above.
        /// </summary>
        public static bool GetXMLNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull)
                    {
                        throw (new InvalidProgramException("Invalid XML document.  '" + NodeName + "' value is missing."));
                    }
                }
                string strVal = (aNode == null ? string.Empty : StripCDATA(aNode.InnerText.Trim()));
                return (aNode == null ? DefaultValue : bool.Parse(string.IsNullOrEmpty(strVal) ? "false" : strVal));
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Must run after the base directory and connection fields are set. It creates the COM
        /// object, selects the client/server mode, opens a session from the XML built here and
        /// loads the translation table. Any failure is shown in a message box and returns false
        /// instead of throwing.
        /// </summary>
        public static bool LoadCCIObject()
        {
            StringBuilder strServerFileIn;
            StringBuilder ErrMessage;
            try
            {
                //Create the CCI object and set the location of the wrk file - this is only done after
                //a successful base dir has been found, therefore no need to look again

                CCIObject = new sysproreportingservices.sysproreportingservicesClass();

                if (LogRequired)
                {
                    WriteLogMessage("Created CCI object");
                }
                // The mode is set on the object before InitializeSession, and the same flag is
                // sent again inside the session XML.
                CCIObject.ClientServer = (ClientServer ? sysproreportingservices.ClientServer.ClientServerModel : sysproreportingservices.ClientServer.Classic);

                // Initialize SYSPRO connection
                if (LogRequired)
                {
                    WriteLogMessage("Calling InitializeSession");
                }

                strServerFileIn = new StringBuilder();
                strServerFileIn.Append(@"<InitializeSession>");
                strServerFileIn.Append(string.Format(@"<SYSPROinstance><![CDATA[{0}]]></SYSPROinstance>", SYSPROInst));
                strServerFileIn.Append(string.Format(@"<IMPWRK><![CDATA[{0}]]></IMPWRK>", WrkFile));
                strServerFileIn.Append(string.Format(@"<IMPACTINI><![CDATA[{0}]]></IMPACTINI>", IniFile));
                // TimeOut is always sent empty; TimeoutRequired is not read here.
                strServerFileIn.Append(@"<TimeOut></TimeOut>");
                strServerFileIn.Append(string.Format(@"<PortNumber><![CDATA[{0}]]></PortNumber>", PortNumber));
                strServerFileIn.Append(string.Format(@"<ClientServer>{0}</ClientServer>", (ClientServer ? "1" : "0")));
                strServerFileIn.Append(string.Format(@"<IPAddress><![CDATA[{0}]]></IPAddress>", IpAddress));
                strServerFileIn.Append(string.Format(@"<Serv><![CDATA[{0}]]></Serv>", Server));
                strServerFileIn.Append(@"</InitializeSession>");

                // Open the session with the parameters built above
                SYSPROSession = CCIObject.InitializeSession(strServerFileIn.ToString());
                if (LogRequired)
                {
                    WriteLogMessage("SYSPRO connection established, session = " + SYSPROSession);
                }

                // Load up SYSPRO's translation table.
                CCIObject.LoadTranslation(LanguageCode);

                if (LogRequired)
                {
                    WriteLogMessage("Translation loaded");
                }
                return true;
            }
            catch (Exception Ex)
            {
                ErrMessage = new StringBuilder();
                ErrMessage.Append("An Error occurred creating the connection to the CCI layer.");
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append(System.Environment.NewLine);
                ErrMessage.Append(Ex.Message);
                MessageBox.Show(ErrMessage.ToString(), "SYSPRO Document Archiving");
                return false;
            }
        }
        
        /// <summary>
        /// Reads the whole file into memory and encodes it as uppercase hex. The bytes 1F A0 become
        /// "1F-A0" from BitConverter and then "1FA0", so the payload is twice the file size in
        /// characters. xmlPost must already be a well-formed fragment of Parameters children,
        /// because it is appended verbatim next to the CD action.
        /// </summary>
        public static void PostArchiveFiles(string xmlPost, string FileName)
        {
            try
            {

                // Read file and Binary convert the bytes
                byte[] toConvert = File.ReadAllBytes(FileName);
                // Hex digits contain no ']' or '>', so the CDATA wrapper below cannot be closed
                // early by the data.
                string fileData = BitConverter.ToString(toConvert).Replace("-", "");

                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Update"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>CD</Action>");
                strRetMsg.Append(xmlPost);
                strRetMsg.Append(string.Format(@"<FileData><![CDATA[{0}]]></FileData>", fileData));
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query post archive files xml to the SYSPRO CCI layer
                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_CD_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString()));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends COMTSR Update with Action RL. The caller's xmlPost is appended unchanged inside
        /// Parameters, so it decides which archive the lock removal applies to.
        /// </summary>
        public static void RemoveArchiveLock(string xmlPost)
        {
            try
            {
                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Update"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>RL</Action>");
                strRetMsg.Append(xmlPost);
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query archive lock file xml to the SYSPRO CCI layer
                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_RL_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString()));
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Same request shape as RemoveArchiveLock but with Action RR, for the resource lock.
        /// </summary>
        public static void RemoveResourceLock(string xmlPost)
        {
            try
            {
                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Update"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>RR</Action>");
                strRetMsg.Append(xmlPost);
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query resource lock file xml to the SYSPRO CCI layer
                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_RR_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString()));
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Writes the text to a new GUID-named file in the temp folder, then sends COMTSR Update
        /// with Action AE. The file name goes in a parameter document marked objecttype f and
        /// ObjectDirection i. Callers receive true or an exception, because the catch sets false
        /// and then rethrows.
        /// </summary>
        public static bool SaveErrorMessage(string ErrorMessage, string UniqueId)
        {
            bool ReturnVal = true;
            try
            {
                //Get a temp file where the error message can be brought
                string strFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                // Append mode is passed, but the name is a fresh GUID, so the file starts empty.
                StreamWriter sw = new StreamWriter(strFileName, true);
                sw.WriteLine(ErrorMessage);
                // The writer is closed before the request is sent, so the full text has been
                // flushed to the file by the time CallSYSPRO reads the name.
                sw.Close();

                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Update"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>AE</Action>");
                strRetMsg.Append(string.Format(@"<UniqueId><![CDATA[{0}]]></UniqueId>", UniqueId));
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query xml to the SYSPRO CCI layer
                StringBuilder strServerFileIn = new StringBuilder();
                strServerFileIn.Append(@"<?xml version='1.0' encoding='Windows-1252'?>");
                strServerFileIn.Append(@"<test><filename><![CDATA[");
                strServerFileIn.Append(strFileName);
                strServerFileIn.Append(@"]]></filename><objecttype>f</objecttype><ObjectDirection>i</ObjectDirection></test>");
              
                if(DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strServerFileIn.ToString(), "COMTSR_AE_XMPARAM_TXT.XML");
                }

                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_AE_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(strServerFileIn.ToString(), strRetMsg.ToString()));
            }
            catch
            {
                ReturnVal = false;
                throw;
            }
            return ReturnVal;
        }
        
        /// <summary>
        /// Without a CCIObject it returns the input unchanged and logs it. When StripAmpersend is
        /// true, each "&amp;" becomes "~" before translation and is restored afterwards: "Save
        /// &amp; Exit" is sent as "Save ~ Exit". Any "~" already in the input also comes back as
        /// "&amp;".
        /// </summary>
        public static string Translate(string StringToTranslate, bool StripAmpersend)
        {
            try
            {
                string strResult = string.Empty;
              
                if (CCIObject == null)
                {
                    strResult = StringToTranslate;
                    if (LogRequired)
                    {
                        WriteLogMessage("CCIObject is null: " + StringToTranslate);
                    }
                }
                else
                {
                    if (StripAmpersend)
                    {
                        strResult = CCIObject.Translate(StringToTranslate.Replace("&", "~")).Replace("~", "&");
                    }
                    else
                    {
                        strResult = CCIObject.Translate(StringToTranslate);
                    }
                }
                return strResult;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Sends COMTSR Update with Action UC, using the caller's xmlPost as the Parameters
        /// content; server errors surface as exceptions.
        /// </summary>
        public static void UpdateArchiveControl(string xmlPost)
        {
            try
            {
                StringBuilder strRetMsg = new StringBuilder();
                strRetMsg.Append(BuildQueryString("COMTSR", "Update"));
                strRetMsg.Append(@"<FunctionData><FunctionParameterXmlIn><SetupComtsr><Parameters><Action>UC</Action>");
                strRetMsg.Append(xmlPost);
                strRetMsg.Append(@"</Parameters></SetupComtsr></FunctionParameterXmlIn><FunctionXMLIn></FunctionXMLIn></FunctionData></Report>");

                //Send query update archive control xml to the SYSPRO CCI layer
                if (DetailedLogRequired)
                {
                    Helper.SaveDebugFile(strRetMsg.ToString(), "COMTSR_UC_XMLIN_TXT.XML");
                }
                CheckServerError(CCIObject.CallSYSPRO(string.Empty, strRetMsg.ToString()));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Resolved on the first WriteLogMessage call to SRS_Document_Archive.log in the user's
        /// temp folder and reused afterwards.
        /// </summary>
        private static string LogFileName;

        /// <summary>
        /// Appends one timestamped line per call, opening and closing the file each time. Every
        /// exception is swallowed, so a null Message, which makes TrimEnd throw, or a locked file
        /// just means the line is not written.
        /// </summary>
        public static void WriteLogMessage(string Message)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFileName))
                {
                    LogFileName = Path.Combine(Path.GetTempPath(), "SRS_Document_Archive.log");
                }
                string str;

                // A non-empty message gives "timestamp - text"; an empty one gives the timestamp
                // followed by two spaces. Only trailing whitespace is trimmed from the message.
                str = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ffff") + " " + ((string.IsNullOrEmpty(Message) ? string.Empty : "-")) + " " + Message.TrimEnd(null);           
                var sw = new StreamWriter(LogFileName, true);
                sw.WriteLine(str);
                sw.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Saves an XmlDocument as &lt;counter&gt;_SRS_Document_Archive_&lt;FileName&gt; in the
        /// temp folder. An empty FileName writes nothing and leaves the counter unchanged, and any
        /// failure is silently ignored.
        /// </summary>
        public static void SaveDebugFile(XmlDocument xmlData, string FileName)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    return;
                }
                TempFileNum = TempFileNum + 1;
                // The "#####" format prints the number without padding, so the third debug file
                // becomes 3_SRS_Document_Archive_COMTSR_DF_XMLIN_TXT.XML. The counter is
                // incremented first, so the prefix is never empty.
                string strFile = Path.Combine(Path.GetTempPath(), TempFileNum.ToString("#####") + "_SRS_Document_Archive_" + FileName);
                // A leftover file of the same name from an earlier run is deleted so the new
                // content replaces it.
                if (File.Exists(strFile))
                {
                    File.Delete(strFile);
                }
                xmlData.Save(strFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// String form of SaveDebugFile; it follows the same naming, counter and error-swallowing
        /// rules and writes strData exactly as given.
        /// </summary>
        public static void SaveDebugFile(string strData, string FileName)
        {

            try
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    return;
                }
                TempFileNum = TempFileNum + 1;
                string strFile = Path.Combine(Path.GetTempPath(), TempFileNum.ToString("#####") + "_SRS_Document_Archive_" + FileName);
                if (File.Exists(strFile))
                {
                    File.Delete(strFile);
                }
                var sw = new StreamWriter(strFile);
                sw.Write(strData);
                sw.Close();
            }
            catch
            {
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Produces the opening &lt;Report&gt;, FunctionInformation and FunctionCredentials parts
        /// of a request. It leaves &lt;Report&gt; open, so every caller appends a FunctionData
        /// block and then closes it with "&lt;/FunctionData&gt;&lt;/Report&gt;".
        /// </summary>
        private static string BuildQueryString(string BusObject, string BusFunction)
        {
            try
            {
                
                StringBuilder strRetMessage = new StringBuilder();

                // Build the busines object query information
                strRetMessage.Append(@"<Report>");
                strRetMessage.Append(@"<FunctionInformation>");
                // Method and object names are trimmed, so " Query " and "Query" produce the same
                // request.
                strRetMessage.Append(string.Format(@"<FunctionMethod>{0}</FunctionMethod>", BusFunction.Trim())); // Query method
                strRetMessage.Append(string.Format(@"<FunctionObject>{0}</FunctionObject>", BusObject.Trim())); // Business obejct
                strRetMessage.Append(@"</FunctionInformation>");

                // Build up the credentials used to query the SYSPRO objects
                strRetMessage.Append(@"<FunctionCredentials>");
                // The user and company values are trimmed and CDATA-wrapped, while the password
                // elements are always sent empty.
                strRetMessage.Append(string.Format(@"<UserName><![CDATA[{0}]]></UserName>", UserLoginCode.Trim()));
                strRetMessage.Append(@"<Password/>");
                strRetMessage.Append(string.Format(@"<CompanyID><![CDATA[{0}]]></CompanyID>", CompanyId.Trim()));
                strRetMessage.Append(@"<CompanyPassword/>");
                strRetMessage.Append(@"<LanguageCode/>");
                strRetMessage.Append(@"<LogLevel/>");
                strRetMessage.Append(@"<ServiceAccount/>");
                strRetMessage.Append(@"<ExtendedData>");
                strRetMessage.Append(@"<Logon><Product>SYSPRO Reporting Services</Product><Token>YOUR_LOGON_TOKEN</Token></Logon>");
                strRetMessage.Append(@"</ExtendedData>");
                strRetMessage.Append(@"</FunctionCredentials>");

                return strRetMessage.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// An empty or null reply is accepted silently. A reply that is not XML makes LoadXml throw
        /// XmlException. If a SetupComtsr/ErrorMessage node exists anywhere in the reply, this
        /// throws: a generic message when its text is empty, otherwise the text, followed by a
        /// blank line and ErrorPath when one is present.
        /// </summary>
        private static void CheckServerError(string ReturnString)
        {
            try
            {
                if (!string.IsNullOrEmpty(ReturnString))
                {
                    XmlDocument xmlDoc;
                    string ReturnMessage;
                    string ReturnPath;

                    xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(ReturnString);
                    ReturnMessage = string.Empty;
                    ReturnPath = string.Empty;

                    // The XPath is case-sensitive here because this reply is not lower-cased,
                    // unlike the ones checked in CreateToDoListItem and GetSDSActionID.
                    if (xmlDoc.SelectSingleNode("//SetupComtsr/ErrorMessage") != null)
                    {
                        ReturnMessage = xmlDoc.SelectSingleNode("//SetupComtsr/ErrorMessage").InnerText;
                        if (xmlDoc.SelectSingleNode("//SetupComtsr/ErrorPath") != null)
                        {
                            ReturnPath = xmlDoc.SelectSingleNode("//SetupComtsr/ErrorPath").InnerText;
                        }
                        if (string.IsNullOrEmpty(ReturnMessage))
                        {
                            throw (new Exception("An unspecified Server error occurred"));
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(ReturnPath))
                            {
                                throw (new Exception(ReturnMessage));
                            }
                            else
                            {
                                throw (new Exception(ReturnMessage + System.Environment.NewLine + System.Environment.NewLine + ReturnPath));
                            }
                        }

                    }
                }
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Removes a literal CDATA wrapper left in text. For "&lt;![CDATA[abc]]&gt;" (15
        /// characters), the last '[' is at index 8, so the substring starts at 9 with length 15 -
        /// 12 = 3, giving "abc". Text without the opening marker is returned as it is.
        /// </summary>
        private static string StripCDATA(string sValue)
        {
            try
            {
                string Result = sValue;
                if (sValue.StartsWith("<![CDATA["))
                {
                    Result = sValue.Substring(sValue.LastIndexOf('[') + 1, sValue.Length - 12);
                }
                return Result;
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Finds the id of the "SRS Document Archiving" action through a COMFND query on SwsAction.
        /// When no row is found, it adds the action with one SWSTAD post and updates it with a
        /// second post carrying the new ActionId and ProgramToCall SRSPB2. It returns an empty
        /// string if no id is found or created, and the lower-cased description is then still used
        /// by CreateToDoListItem.
        /// </summary>
        private static string GetSDSActionID()
        {
            try
            {
                string retMessage = string.Empty;
                string strActionId = string.Empty;
                if (LogRequired)
                {
                    WriteLogMessage("Getting SDS Action Id");
                }

                // Build the query xml
                StringBuilder strSysproQuery = new StringBuilder();
                strSysproQuery.Append(BuildQueryString("COMFND", "Query"));
                strSysproQuery.Append(@"<FunctionData>");
                strSysproQuery.Append(@"<FunctionParameterXmlIn><D>try</D></FunctionParameterXmlIn>");
                strSysproQuery.Append(@"<FunctionXMLIn><Query>");
                strSysproQuery.Append(@"<TableName>SwsAction</TableName>");
                strSysproQuery.Append(@"<Columns>");
                strSysproQuery.Append(@"<Column>ActionId</Column>");
                strSysproQuery.Append(@"<Column>ActionNumber</Column>");
                strSysproQuery.Append(@"<Column>Description</Column>");
                strSysproQuery.Append(@"</Columns><Where>");
                strSysproQuery.Append(@"<Expression><OpenBracket>(</OpenBracket>");
                strSysproQuery.Append(@"<Column>Description</Column>");
                strSysproQuery.Append(string.Format(@"<Condition>EQ</Condition><Value>{0}</Value>", "SRS Document Archiving"));
                strSysproQuery.Append(@"<CloseBracket>)</CloseBracket></Expression>");
                strSysproQuery.Append(@"</Where></Query>");
                strSysproQuery.Append(@"</FunctionXMLIn></FunctionData></Report>");

                // The reply is lower-cased, so every XPath below uses lower-case element names
                // such as //swsaction/rowsreturned.
                retMessage = CCIObject.CallSYSPRO(string.Empty, strSysproQuery.ToString()).ToLower();

                //Load up the xml so it can be easily queried
                XmlDocument xmlMsg = new XmlDocument();
                xmlMsg.LoadXml(retMessage);

                if (xmlMsg.SelectSingleNode("//swsaction/rowsreturned") != null)
                {
                    // A non-zero row count takes the actionid of the first row only, so if several
                    // actions share the description, the first one returned is used.
                    if (xmlMsg.SelectSingleNode("//swsaction/rowsreturned").InnerText != "0")
                    {
                        strActionId = xmlMsg.SelectSingleNode("//swsaction/row/actionid").InnerText;
                    }
                }

                // Create an action if we didn't find any
                if (string.IsNullOrEmpty(strActionId))
                {
                    // This first post creates the action with only a description, tooltip and
                    // type, and the reply is expected to carry the new actionid.
                    strSysproQuery = new StringBuilder();
                    strSysproQuery.Append(BuildQueryString("SWSTAD", "Post"));
                    strSysproQuery.Append(@"<FunctionData>");
                    strSysproQuery.Append(@"<FunctionParameterXmlIn>");
                    strSysproQuery.Append(@"<PostActions><Parameters>");
                    strSysproQuery.Append(@"<ActionType>A</ActionType>");
                    strSysproQuery.Append(@"<Syspro>D</Syspro>");
                    strSysproQuery.Append(@"</Parameters></PostActions>");
                    strSysproQuery.Append(@"</FunctionParameterXmlIn>");
                    strSysproQuery.Append(@"<FunctionXMLIn>");
                    strSysproQuery.Append(@"<PostActions>");
                    strSysproQuery.Append(@"<Action>");
                    strSysproQuery.Append(string.Format(@"<Description>{0}</Description>", "SRS Document Archiving"));
                    strSysproQuery.Append(string.Format(@"<ToolTip>{0}</ToolTip>", "SRS Document Archiving error"));
                    strSysproQuery.Append(string.Format(@"<ActionType>{0}</ActionType>", 0));
                    strSysproQuery.Append(string.Format(@"<ActionTypeDescription>{0}</ActionTypeDescription>", "SRS Document Archiving"));
                    strSysproQuery.Append(string.Format(@"<ProgramParameters>{0}</ProgramParameters>", string.Empty));
                    strSysproQuery.Append(@"</Action>");
                    strSysproQuery.Append(@"</PostActions>");
                    strSysproQuery.Append(@"</FunctionXMLIn>");
                    strSysproQuery.Append(@"</FunctionData></Report>");

                    retMessage = CCIObject.CallSYSPRO(string.Empty, strSysproQuery.ToString()).ToLower();

                    //Load up the xml so it can be easily queried
                    xmlMsg = new XmlDocument();
                    xmlMsg.LoadXml(retMessage);
                    // If the creation reply has no actionid, the second post is skipped and the
                    // method returns an empty id.
                    if (xmlMsg.SelectSingleNode("//postactions/action/actionid") != null)
                    {
                        strActionId = xmlMsg.SelectSingleNode("//postactions/action/actionid").InnerText;

                        // The second post sends the id from the first reply together with the
                        // viewer program and its descriptions.
                        strSysproQuery = new StringBuilder();
                        strSysproQuery.Append(BuildQueryString("SWSTAD", "Post"));
                        strSysproQuery.Append(@"<FunctionData>");
                        strSysproQuery.Append(@"<FunctionParameterXmlIn>");
                        strSysproQuery.Append(@"<PostActions><Parameters>");
                        strSysproQuery.Append(@"<ActionType>A</ActionType>");
                        strSysproQuery.Append(@"<Syspro>D</Syspro>");
                        strSysproQuery.Append(@"</Parameters></PostActions>");
                        strSysproQuery.Append(@"</FunctionParameterXmlIn>");
                        strSysproQuery.Append(@"<FunctionXMLIn>");
                        strSysproQuery.Append(@"<PostActions>");
                        strSysproQuery.Append(@"<Action>");
                        strSysproQuery.Append(string.Format(@"<ActionId>{0}</ActionId>", strActionId));
                        strSysproQuery.Append(string.Format(@"<Description>{0}</Description>", "SRS Document Archiving"));
                        strSysproQuery.Append(string.Format(@"<ToolTip>{0}</ToolTip>", "Open the Pending Archive viewer to view the error"));
                        strSysproQuery.Append(string.Format(@"<ActionType>{0}</ActionType>", 0));
                        strSysproQuery.Append(string.Format(@"<ActionTypeDescription>{0}</ActionTypeDescription>", "Open Pending Archive viewer"));
                        strSysproQuery.Append(string.Format(@"<UserActionType>{0}</UserActionType>", 1));
                        strSysproQuery.Append(string.Format(@"<ProgramToCall>{0}</ProgramToCall>", "SRSPB2"));
                        strSysproQuery.Append(string.Format(@"<ProgramParameters>{0}</ProgramParameters>", string.Empty));
                        strSysproQuery.Append(@"</Action>");
                        strSysproQuery.Append(@"</PostActions>");
                        strSysproQuery.Append(@"</FunctionXMLIn>");
                        strSysproQuery.Append(@"</FunctionData></Report>");

                        retMessage = CCIObject.CallSYSPRO(string.Empty, strSysproQuery.ToString()).ToLower();

                        //Load up the xml so it can be easily queried
                        xmlMsg = new XmlDocument();
                        // This last reply is only parsed, so a reply that is not well-formed XML
                        // throws, but its content does not change the returned id.
                        xmlMsg.LoadXml(retMessage);
                    }
                }
                //Return the basics
                return strActionId;
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
