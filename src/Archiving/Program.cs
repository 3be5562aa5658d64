/*
 * Starts a tray application. It first checks that two runtimes are present and that only one
 * instance is running. It then reads the XML file named by the first command-line argument into
 * Helper's static fields, connects, and runs the main form. GetCommandLine must run before
 * ReadCommandLineFile, because it sets the logging and dev flags, and the dev flag decides whether
 * the XML file is deleted. Any exception thrown during startup is caught in Main and shown in a
 * message box, then the form is hidden and disposed and the application exits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;

namespace BraviVel
{
    static class Program
    {
        /// <summary>
        /// Static so the finally block in Main can reach it; it stays null when startup fails
        /// before the form is created, which that block checks for.
        /// </summary>
        static formMain MainForm;
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                //********************************************************************
                //* VALIDATE IF CRYSTAL REPORTING 2008 RUNTIME HAS BEEN INSTALLED    *
                //********************************************************************                
                CheckIfCR2008RuntimeIsInstalled();
                
                //********************************************************************
                //* VALIDATE IF JAVA RUNTIME HAS BEEN INSTALLED                      *
                //********************************************************************                
                CheckJavaRunTime();
                
                //********************************************************************
                //* WE NEED TO MAKE SURE ONLY ONE INSTANCE OF THIS APP IS RUNNING    *
                //* IF ANOTHER INSTANCE IS RUNNING, TERMINATE THIS ONE               *
                //********************************************************************
                Process CurrentProcess = Process.GetCurrentProcess();
                // Each process with the same name but a different Id is treated as an earlier
                // instance, and the new process kills itself, leaving the first one running; Kill
                // ends the process at once, so Main's catch and finally do not run.
                Process[] AllOtherProcesses = Process.GetProcesses();
                foreach (Process RunningProcess in AllOtherProcesses)
                    if(CurrentProcess.ProcessName == RunningProcess.ProcessName)
                        if(CurrentProcess.Id != RunningProcess.Id)
                            CurrentProcess.Kill();

                //********************************************************************
                //* RECEIVE AND DECIPHER THE COMMAND LINE TO RETRIEVE THE NAME       *
                //* OF THE XML FILE THAT CONTAINS THE INITIALISATION CREDENTIALS     *
                //********************************************************************
                ReadCommandLineFile(GetCommandLine());

                //********************************************************************
                //* INSTANTIATE THE CCI TO BELMEVEL BASED ON THE INCOMING CREDENTIALS  *
                //********************************************************************                
                Helper.BuildCommandFileName();
                // These Helper calls come after ReadCommandLineFile, so the values loaded from the
                // XML file are already stored in Helper's static fields.
                Helper.DeleteCommandFile();
                Helper.GetBaseDir();
                if(Helper.LogRequired)
                    Helper.WriteLogMessage("base directory entry retrieved");

                
                // A false result ends startup without a message; the finally block still runs, but
                // with MainForm null only Application.Exit is called.
                if (!Helper.LoadCCIObject())
                    return;

                if (Helper.LogRequired)
                    Helper.WriteLogMessage("Created connection to BELMEVEL");

                //********************************************************************
                //* Create the form that will be our notify icon                     *
                //********************************************************************
                MainForm = new formMain();

                //********************************************************************                
                //* Start the application off.                                       *
                //********************************************************************                
                Application.Run(MainForm);
                
            }

            catch (Exception error)
            {
                // Reached by the exceptions thrown from the runtime checks, the argument checks
                // and XML loading, so the user sees their text under a fixed caption.
                MessageBox.Show(error.Message, "BELMEVEL Document Archive Services");
            }

            finally 
            {
                //Make the icon invisible and terminate the app
                if (MainForm != null)
                {
                    // Application.Run has returned or startup failed by now, so the form is only
                    // cleaned up here, once.
                    MainForm.NotifyIconVisible = false;       
                    MainForm.Dispose();
                }
                Application.Exit();
            }
        }

        static private void CheckIfCR2008RuntimeIsInstalled()
        {
            try
            {
                // Loading by full strong name needs this exact version and public key token; a
                // different installed version still fails to load.
                Assembly.Load("CrystalDecisions.CrystalReports.Engine, Version=12.0.2000.0, Culture=neutral," +
                                "PublicKeyToken=692fbea5521e1304");
            }

            catch (FileNotFoundException)
            {
                // Turns a missing assembly into a readable message, which Main shows in its
                // message box.
                throw new InvalidProgramException("The Crystal Runtime for BELMEVEL Reporting Services has not been installed. " +
                                                    "Please ensure BELMEVEL Reporting Services has been installed.");
            }

            catch(Exception)
            {
            }


        }

        static private void CheckJavaRunTime()
        {
            Microsoft.Win32.RegistryKey RKey;

            try
            {
                // Either of the two registry keys counts as an installed Java runtime; the second
                // is only tried when the first is absent.
                RKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\JavaSoft\\Java Web Start");
                
                if (RKey == null) RKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\JavaSoft\\Prefs");

                if (RKey == null)
                    throw new InvalidProgramException("The Java Runtime for BELMEVEL Reporting Services has not been installed. " +
                                                    "Please ensure BELMEVEL Reporting Services has been installed.");
            }

            catch (Exception error)
            {
                throw error;
            }
        }

        static private string GetCommandLine()
        {
            string[] cmdString;
            string fileName;
            int count;

            try
            {
                cmdString = System.Environment.GetCommandLineArgs();
                count = cmdString.Length;

                // The array's first entry is the program path, so a length of 1 means no
                // arguments; for example "app.exe cmd.xml" gives length 2 and fileName "cmd.xml".
                if (count == 1)
                    throw new Exception("The application you are trying to run cannot be run standalone. The program will now terminate");

                fileName = cmdString[1];

                //check that the file name exists
                if (!File.Exists(fileName))
                    throw new Exception("The application was called with the incorrect parameters. The program will now terminate.");
                
                //check for debug flag
                Helper.LogRequired = Helper.DetailedLogRequired = false;
                // Flags are read from the third entry on and only ever switch logging on, so they
                // add up; for example "cmd.xml SRSD05 devenv" leaves LogRequired false, sets
                // DetailedLogRequired, and sets DevEnvironment. Unknown words are ignored.
                for (int i = 2; i < count; ++i)
                {   
            
                    switch (cmdString[i].ToLower())
                    {
                        case "srsd04":  //normal logging
                            Helper.LogRequired = true;
                            break;

                        case "srsd05":  //detailed logging
                            Helper.DetailedLogRequired = true;
                            break;

                        case "srsd06":  //both
                        case "srsd99":
                            Helper.LogRequired = true;
                            Helper.DetailedLogRequired = true;
                            break;
                    }

                    // Kept outside the switch so "devenv" can appear alongside any logging flag;
                    // the comparison ignores case.
                    if (String.Compare(cmdString[i], "devenv", true) == 0)
                        Helper.DevEnvironment = true;
                
                } //for loop                    
            }

            catch
            {
                throw;
            }

            return fileName;
        }

        static private void ReadCommandLineFile(string FileName)
        {
            // The finally block deletes the command file whether parsing succeeds or throws,
            // unless GetCommandLine saw the devenv flag.
            try
            {
                //YES WE DO HAVE A COMMAND LINE, LOAD THE XML FILE
                XmlDocument XmlDoc = new XmlDocument();
                // With no resolver, the document cannot pull in external DTDs or entities while
                // loading.
                XmlDoc.XmlResolver = null;
                XmlDoc.Load(FileName);

                XmlNode xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/UniqueId", "UniqueId", false);
                Helper.UniqueId = Helper.GetXMLNodeValue(xmlNode, "UniqueId", false, string.Empty);


                xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/TimeOut", "TimeOut", true);
                Helper.TimeoutRequired = Helper.GetXMLAttrValue(xmlNode, "Required", true, false);
                // The default passed to GetXMLAttrValue sets the returned type, so Required comes
                // back as a bool defaulting to false and UserCount as an int defaulting to 0.
                Helper.UserNum = Helper.GetXMLAttrValue(xmlNode, "UserCount", true, 0);


                xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/Credentials/Operator", "Operator", true);

                // The login code is the element's own text, while the other operator values come
                // from its attributes.
                Helper.UserLoginCode = xmlNode.InnerText.Trim();
                Helper.UserCode = Helper.GetXMLAttrValue(xmlNode, "OperCode", true, string.Empty);
                Helper.UserNetCode = Helper.GetXMLAttrValue(xmlNode, "NetOperCode", true, string.Empty);
                Helper.UserGroup = Helper.GetXMLAttrValue(xmlNode, "Group", true, string.Empty);
                Helper.PrimaryRole = Helper.GetXMLAttrValue(xmlNode, "PrimaryRole", true, string.Empty);
                Helper.UserIsSYSPROAdmin = Helper.GetXMLAttrValue(xmlNode, "Administrator", true, false);
                // Unlike the other lookups, OperatorName is selected straight from the document,
                // so the flags below are the only checks applied to it.
                Helper.UserName = Helper.GetXMLNodeValue(XmlDoc.SelectSingleNode("//DocumentArchiving/Credentials/OperatorName"), "OperatorName", true, string.Empty);

                xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/Credentials/Company", "Company", true);


                Helper.CompanyId = xmlNode.InnerText.Trim();
                Helper.ModuleInstalled = Helper.GetXMLAttrValue(xmlNode, "ModuleInstalled", false, false);
                // A missing LanguageCode becomes "EN"; any given code is upper-cased, so "en" and
                // "En" both end up "EN".
                Helper.LanguageCode = Helper.GetXMLAttrValue(xmlNode, "LanguageCode", false, "EN").ToUpper();
                Helper.ShortDateFormat = Helper.GetXMLAttrValue(xmlNode, "ShortDateFormat", true, string.Empty).ToLower();

                // After lower-casing, "mm" would mean minutes in a .NET format string, so it is
                // restored to months; for example "DD/MM/YYYY" becomes "dd/mm/yyyy" and then
                // "dd/MM/yyyy".
                if (Helper.ShortDateFormat.Contains("mm"))
                    Helper.ShortDateFormat = Helper.ShortDateFormat.Replace("mm", "MM");



                xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/Credentials/CompanyName", "CompanyName", true);

                Helper.CompanyName = xmlNode.InnerText.Trim();


                xmlNode = Helper.GetXMLNode(XmlDoc, "//DocumentArchiving/Credentials", "Credentials", true);
                // These names are relative to the Credentials node, so each value is read from a
                // direct child element, such as Credentials/Parent.
                Helper.ParentId = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("Parent"), "Parent", true, string.Empty);
                Helper.ClientServer = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("ClientServer"), "ClientServer", true, false);
                Helper.PortNumber = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("PortNumber"), "PortNumber", true, string.Empty);
                Helper.IpAddress = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("ipAddress"), "ipAddress", true, string.Empty);
                Helper.Server = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("Server"), "Server", true, string.Empty);
                Helper.IniFile = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("IniFile"), "IniFile", true, string.Empty);
                Helper.WrkFile = Helper.GetXMLNodeValue(xmlNode.SelectSingleNode("WrkFile"), "WrkFile", true, string.Empty);

            }

            catch
            {
                throw;
            }

            finally
            {
                //NOW DELETE THIS TEMPORARY FILE (COMMAND FILE) IF NOT IN DEV ENVIRONMENT
                if(!Helper.DevEnvironment)
                    File.Delete(FileName);
            }
        }
    }
}
