/*
 * Runs a window that works through pending document-archive records one at a time. Each record
 * names a report template, a schema and a list of XML data files held in a pending folder on the
 * app server. formMain_Load starts CreateArchiveDocuments on a thread-pool thread and keeps
 * pumping messages until it ends. For each record the worker fills shared fields through
 * GetArchiveDetails, downloads the files into a per-record temp folder, checks the archive control
 * table, and calls CreateDocumentFile for each XML file to render, export, post and register the
 * document. A user close or a shutdown command file is polled between steps, and the finally block
 * of formMain_Load plus CloseApplication release locks, remove the temp folder and end the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using BELMEVEL_Common_SRS_Routines;
using BELMEVELStringFunctions;

namespace BraviVel {
    // *******************************************************************************
    public partial class formMain : Form {
        /// <summary>
        /// Fields from here down are shared per record: GetArchiveDetails fills them from
        /// xmlControl, and the loop and CreateDocumentFile read them for file names, lock keys and
        /// control entries.
        /// </summary>
        string RPTFileName = string.Empty;
        string XSDFileName = string.Empty;
        string XMLFileName = string.Empty;
        /// <summary>
        /// Set by GetUniqueTempFolder and reset to empty once a batch deletes it. A non-empty value
        /// in formMain_Load's finally therefore means a batch ended by exception with its folder
        /// still present.
        /// </summary>
        string ClientTempFolder = string.Empty;
        string UniqueId = string.Empty;
        string ArchiveOper = string.Empty;
        string ArchiveDate = string.Empty;
        string ArchiveTime = string.Empty;
        string PendingFolder = string.Empty;
        string TemplateName = string.Empty;
        string SchemaName = string.Empty;
        string DocumentType = string.Empty;
        /// <summary>
        /// Placeholders: {0} company id, {1} company name, {2} document type. Used both for the
        /// exception thrown by CheckArchiveControlTable and for the error saved against a record
        /// when that check returns false.
        /// </summary>
        string ArchiveTableError = "The company '{0} - {1}' does not have an archive control table or the existing archive control table needs to be converted to the current definition for the document type '{2}'.";
        /// <summary>
        /// Controls the do/while in CreateArchiveDocuments. It turns false when no pending record
        /// is left or a shutdown is detected; errors in a record leave it true, so the next record
        /// is still fetched.
        /// </summary>
        bool GetNextRecord = true;
        /// <summary>
        /// Holds the message of the last record that failed. CloseApplication shows it in a message
        /// box before closing, so only the most recent error is displayed.
        /// </summary>
        string ExceptionMessage = string.Empty;
        /// <summary>
        /// Write-only switch for the tray icon. The designer makes the icon visible, and the
        /// constructor turns it off again right after InitializeComponent.
        /// </summary>
        public bool NotifyIconVisible {
            set { appNotify.Visible = value; }
        }

        /// <summary>
        /// Delegate type used to run CreateArchiveDocuments through BeginInvoke on a thread-pool
        /// thread; the out parameter reports that thread's managed id.
        /// </summary>
        private delegate void ArchiveDocuments(out int threadId);
        /// <summary>
        /// Holds the current pending record. It is replaced at the start of each loop pass and read
        /// by GetArchiveDetails and by the XMLFile loop.
        /// </summary>
        private XmlDocument xmlControl = null;
        // *******************************************************************************
        public formMain() {
            InitializeComponent();
            NotifyIconVisible = false;
        }

        // *******************************************************************************
        private void formMain_Load(object sender, EventArgs e) {
            int threadId;
            try {
                Visible = false;
                // Only the presence of this marker file in the base directory matters. When it
                // exists, every downloaded XML file is passed through the UTF-8 conversion in
                // CreateDocumentFile.
                string[] files = Directory.GetFiles(Helper.SYSPROBaseDir, "lang_doublebyte.txt", SearchOption.TopDirectoryOnly);
                if (files.Length > 0) {
                    ConvertToUtf8 = true;
                }
                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("Doublebyte conversion required = " + ConvertToUtf8.ToString());
                }

                // Refresh translations for labels 
                Text = Helper.Translate(Text, false);
                lblDocType.Text = Helper.Translate(lblDocType.Text, false);
                lblBatch.Text = Helper.Translate(lblBatch.Text, false);
                btnStop.Text = Helper.Translate(btnStop.Text, false);    
                // Clears the designer's sample values so the boxes stay empty until UpdateMain
                // shows the first record.
                txtDocType.Text = txtBatch.Text = string.Empty;

                Visible = true;
                base.Show();

                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("Main form loading");
                }

                // Both lists must exist before the worker starts: GetUniqueTempFolder and
                // CheckArchiveControlTable add to them from the worker thread, and the finally
                // block below reads RemoveLockList.
                RemoveLockList = new List<string>();
                InvalidList = new List<cInvalidCompanyType>();

                ExceptionMessage = string.Empty;

                // The worker runs off the UI thread, yet it calls UpdateMain and CloseApplication
                // through Control.Invoke. Those calls complete only because this loop keeps the UI
                // thread pumping with DoEvents, waking every 10 ms; DoEvents is also what lets a
                // btnStop click register while archiving is under way.
                ArchiveDocuments d = new ArchiveDocuments(CreateArchiveDocuments);
                IAsyncResult ia = d.BeginInvoke(out threadId, null, null);
                while (!ia.IsCompleted) {
                    Refresh();
                    Application.DoEvents();
                    ia.AsyncWaitHandle.WaitOne(10, false);
                }
                ia.AsyncWaitHandle.Close();
            } catch (Exception err) {
                Helper.SaveErrorMessage(err.Message, UniqueId);
                Helper.CreateToDoListItem(Helper.Translate("An Error occurred creating the archive document. Please check the Pending Archive Viewer for details.", false));
            } finally {
                // Removes a temp folder left behind by a batch that ended by exception. Batches
                // that finish delete their own folder and clear the field.
                if (!string.IsNullOrEmpty(ClientTempFolder)) {
                    Directory.Delete(ClientTempFolder, true);
                }
                // Releases the archive lock of every record whose temp folder could not be
                // created. GetUniqueTempFolder records those ids before rethrowing.
                for (int i = 0; i < RemoveLockList.Count; i++) {
                    Helper.RemoveArchiveLock(string.Format("<UniqueId><![CDATA[{0}]]></UniqueId>", RemoveLockList[i]));
                }
                CloseApplication();
            }
        }
        // *******************************************************************************
        private void formMain_FormClosing(object sender, FormClosingEventArgs e) {
            // Any close other than a Windows shutdown raises the flag that TestShutdown and
            // CreateDocumentFile poll on the worker thread.
            if (e.CloseReason != CloseReason.WindowsShutDown) {
                Helper.UserClosedForm = true;
            }
        }

        // *******************************************************************************
        private void formMain_FormClosed(object sender, FormClosedEventArgs e) {
            try {
                // Errors are swallowed so a failed delete of the command file cannot stop the form
                // from closing.
                Helper.DeleteCommandFile();
            } catch {
            }
        }

        // *******************************************************************************
        private void btnStop_Click(object sender, EventArgs e) {
            // Only raises the flag. The worker stops at its next check, after which
            // formMain_Load's finally block closes the application.
            Helper.UserClosedForm = true;
        }

        // *******************************************************************************
        private bool CheckArchiveControlTable() {
            try {
                // Asks the app server for the archive control table state for the current
                // DocumentType. An empty reply returns false, which the caller records as
                // ArchiveTableError against the record.
                string returnXML = Helper.GetAppServerFile("CT", string.Empty, DocumentType, string.Empty);
                if (Helper.DetailedLogRequired) {
                    Helper.SaveDebugFile(returnXML, "COMQSR_CT_TXT.XML");
                }
                if (string.IsNullOrEmpty(returnXML)) {
                    return false;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(returnXML);
                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("Archive control table check - XML document loaded");
                }
                // An ErrorMessage node aborts the check. The text "Document type not found",
                // compared case-insensitively, is reworded to name the document type, and any
                // other text is thrown as is. The caller's catch saves it against the record and
                // raises a to-do item.
                if (xmlDocument.SelectSingleNode("//SRSDocArchive/ErrorMessage") != null) {
                    string err = xmlDocument.SelectSingleNode("//SRSDocArchive/ErrorMessage").InnerText;
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Archive control table check - Error message returned: " + err);
                    }
                    if (string.Compare(err, "Document type not found", true) == 0) {
                        throw new Exception("Document type '" + DocumentType + "' not valid.");
                    } else {
                        throw new Exception(err);
                    }
                }

                bool invalidCompany = false;
                if (xmlDocument.SelectSingleNode("//SRSDocArchive/InvalidCompanyList") != null) {
                    string companyList = xmlDocument.SelectSingleNode("//SRSDocArchive/InvalidCompanyList").InnerText;
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Company list returned: " + companyList);
                    }
                    // This is a substring test on the list text. The first time a
                    // company/document-type pair is found here in this run, it is added to
                    // InvalidList and an exception is thrown, which produces a to-do item. Later
                    // records for the same pair return false, so the caller saves the same message
                    // without raising a second to-do item.
                    if (companyList.Contains(Helper.CompanyId)) {
                        // Record company invalid
                        foreach (cInvalidCompanyType i in InvalidList) {
                            if (string.Compare(i.CompanyId, Helper.CompanyId) == 0 && string.Compare(i.DocumentType, DocumentType) == 0) {
                                invalidCompany = true;
                                break;
                            }
                        }
                        if (!invalidCompany) {
                            InvalidList.Add(new cInvalidCompanyType(Helper.CompanyId, DocumentType));
                            throw new Exception(string.Format(ArchiveTableError, Helper.CompanyId, Helper.CompanyName, DocumentType));
                        }
                        return false;
                    }
                }
                return true;
            } catch {
                throw;
            }
        }

        // *******************************************************************************
        private void CreateArchiveDocuments(out int threadId) {
            try {
                // Reported through the out parameter, which BeginInvoke's caller could only read
                // through EndInvoke.
                threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                do {
                    // A fresh document for each pass, so nodes from the previous record cannot be
                    // read for this one.
                    xmlControl = new XmlDocument();

                    // Get next pending item
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Getting next pending archive control record");
                    }

                    // The "AC" request fetches the next pending record for this run's
                    // Helper.UniqueId and user. A reply whose root element has no children means
                    // nothing is left.
                    string returnXML = Helper.GetAppServerFile("AC", string.Empty, Helper.UniqueId, Helper.UserCode);
                    if (Helper.DetailedLogRequired) {
                        Helper.SaveDebugFile(returnXML, "COMQSR_AC_TXT.XML");
                    }

                    xmlControl.LoadXml(returnXML);
                    if (Helper.DetailedLogRequired) {
                        Helper.SaveDebugFile(xmlControl, "COMQSR_AC_XML.XML");
                    }
                    if (xmlControl.DocumentElement.ChildNodes.Count == 0) {
                        // No more pending records to process
                        if (Helper.LogRequired) {
                            Helper.WriteLogMessage("No more pending archive control records");
                        }
                        GetNextRecord = false;
                    } else {
                        // Pending document found
                        if (Helper.LogRequired) {
                            Helper.WriteLogMessage("Pending archive control record retrieved");
                        }
                        try {
                            // Must run first: UpdateMain, the file names, CheckArchiveControlTable
                            // and the lock keys all read fields set here.
                            GetArchiveDetails();
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Retreived report and schema files");
                            }
                            UpdateMain(DocumentType, UniqueId);

                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Testing shutdown reuest from control loop");
                            }

                            // Test for shutdown request
                            if (TestShutdown()) {
                                if (Helper.LogRequired) {
                                    Helper.WriteLogMessage("Shutdown requested - exiting control loop");
                                }
                                Helper.RemoveArchiveLock(string.Format("<UniqueId><![CDATA[{0}]]></UniqueId>", UniqueId));
                                GetNextRecord = false;
                                break;
                            }

                            // Each record gets its own folder, and the template and schema keep
                            // their server names inside it.
                            GetUniqueTempFolder();
                            RPTFileName = Path.Combine(ClientTempFolder, TemplateName);
                            XSDFileName = Path.Combine(ClientTempFolder, SchemaName);
                            // The "RF" and "SF" downloads write to the given local path. Whether
                            // the file exists afterwards is the only failure test made here.
                            Helper.GetAppServerFile("RF", RPTFileName, Path.Combine(PendingFolder, TemplateName), string.Empty);
                            if (!File.Exists(RPTFileName)) {
                                throw new Exception("Report template file not found");
                            }
                            Helper.GetAppServerFile("SF", XSDFileName, Path.Combine(PendingFolder, SchemaName), string.Empty);
                            if (!File.Exists(XSDFileName)) {
                                throw new Exception("Report schema file not found");
                            }
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Unique temp folder created: " + ClientTempFolder);
                            }

                            //// Test archive table
                            if (CheckArchiveControlTable()) {
                                // Create Documents
                                foreach (XmlNode xmlNode in xmlControl.SelectNodes("//SRSDocArchive/XMLFiles/XMLFile")) {
                                    if (Helper.LogRequired) {
                                        Helper.WriteLogMessage("Testing shutdown request from batch loop");
                                    }
                                    // Test for shutdown request
                                    if (TestShutdown()) {
                                        if (Helper.LogRequired) {
                                            Helper.WriteLogMessage("Shutdown requested - exiting from batch loop");
                                        }
                                        Helper.RemoveArchiveLock(string.Format("<UniqueId><![CDATA[{0}]]></UniqueId>", UniqueId));
                                        // ShutDownRequested keeps the pending folder from being
                                        // deleted below, since not all of its files were archived.
                                        ShutDownRequested = true;
                                        GetNextRecord = false;
                                        break;
                                    }

                                    if (Helper.LogRequired) {
                                        Helper.WriteLogMessage("Retrieving document XML file: " + Path.Combine(PendingFolder, xmlNode.InnerText));
                                    }
                                    XMLFileName = Path.Combine(ClientTempFolder, "{" + System.Guid.NewGuid().ToString() + "}.xml");
                                    Helper.GetAppServerFile("AX", XMLFileName, Path.Combine(PendingFolder, xmlNode.InnerText), string.Empty);
                                    // A file the "AX" request did not produce is skipped without
                                    // an error being recorded.
                                    if (File.Exists(XMLFileName)) {
                                        if (Helper.LogRequired) {
                                            Helper.WriteLogMessage("Document XML file retrieved: " + XMLFileName);
                                        }
                                        CreateDocumentFile(xmlNode.InnerText);
                                    }
                                }


                                // Remove client temp folder
                                if (Helper.LogRequired) {
                                    Helper.WriteLogMessage("Deleting client temporary folder");
                                }
                                // Clearing the field after deleting the folder stops
                                // formMain_Load's finally block from trying to delete the same
                                // folder again.
                                Directory.Delete(ClientTempFolder, true);
                                ClientTempFolder = string.Empty;
                                if (Helper.LogRequired) {
                                    Helper.WriteLogMessage("Client temporary folder deleted");
                                }

                                // A form closed while the last document was created skipped it: stop as the batch loop does
                                if (!ShutDownRequested && Helper.UserClosedForm) {
                                    Helper.RemoveArchiveLock(string.Format("<UniqueId><![CDATA[{0}]]></UniqueId>", UniqueId));
                                    ShutDownRequested = true;
                                    GetNextRecord = false;
                                }

                                // If no shutdown the pending folder can be removed
                                if (!ShutDownRequested) {
                                    Helper.DeletePendingFolder(UniqueId);
                                    if (Helper.LogRequired) {
                                        Helper.WriteLogMessage("Archive pending folder deleted");
                                    }
                                }

                            } else {
                                // Update archive control error
                                Helper.SaveErrorMessage(string.Format(ArchiveTableError, Helper.CompanyId, Helper.CompanyName, DocumentType), UniqueId);
                            }
                        } catch (Exception err) {
                            // The error is stored against the record, reported as a to-do item and
                            // kept for CloseApplication. GetNextRecord stays unchanged, so the
                            // loop goes on to the next record.
                            ExceptionMessage = err.Message;
                            Helper.SaveErrorMessage(err.Message, UniqueId);
                            Helper.CreateToDoListItem(Helper.Translate("An Error occurred creating the archive document. Please check the Pending Archive Viewer for details.", false));
                        } finally {
                            // Release batch lock
                            Helper.RemoveResourceLock(string.Format("<DocumentType>{0}</DocumentType>", DocumentType));
                        }

                    }
                } while (GetNextRecord);
            } catch (Exception err) {
                throw err;
            }
        }

        // *******************************************************************************
        private void CreateDocumentsCallback(IAsyncResult ar) {
            // Recovers the delegate from the AsyncResult in order to call EndInvoke, which
            // completes the asynchronous call, then closes the application.
            AsyncResult r = (AsyncResult)ar;
            ArchiveDocuments d = (ArchiveDocuments)r.AsyncDelegate;
            int threadId = 0;
            d.EndInvoke(out threadId, ar);
            CloseApplication();
        }

        // *******************************************************************************
        private void CreateDocumentFile(string XmlFileName) {
            // Start empty so the finally block deletes only files that were actually named.
            string templateCopyFileName = string.Empty;
            string newRPTFileName = string.Empty;
            string newPDFFileName = string.Empty;

            StringBuilder sb = null;
            ReportDocument report = null;
            try {
                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("Creating New document");
                }

                bool process = true;
                // The loop body runs once. Each "continue" jumps to the condition with process
                // false, which makes it an early exit that still runs the finally cleanup.
                do {

                    // Generate archive name
                    string ComputerName = Environment.MachineName;
                    // These locals hide the fields of the same name, so the control entry records
                    // when this document was made, not the date and time read from the record.
                    // "ff" gives hundredths of a second.
                    string ArchiveDate = DateTime.Now.ToString("yyyyMMdd");
                    string ArchiveTime = DateTime.Now.ToString("HHmmssff");
                    newRPTFileName = Path.Combine(ClientTempFolder, "{" + Guid.NewGuid().ToString() + "}" + ".rpt");
                    newPDFFileName = newRPTFileName.Replace(".rpt", ".pdf");
                    // Slashes and spaces become underscores, for example "A/B C" becomes "A_B_C".
                    string fileDocType = DocumentType.Replace('/', '_').Replace(' ', '_');
                    // For example "PC1_ADMIN_<yyyyMMdd>_<HHmmssff>", with any apostrophe removed.
                    // The .rpt and .pdf names add only the extension to this base.
                    string serverFileName = string.Format("{0}_{1}_{2}_{3}", ComputerName, ArchiveOper, ArchiveDate, ArchiveTime);
                    serverFileName = serverFileName.Replace("'", "");
                    string serverFileNameRPT = serverFileName + ".rpt";
                    string serverFileNamePDF = serverFileName + ".pdf";
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Archive file names generated");
                    }

                    // Extract Meta Data node and save to control detail
                    string metaData = GetArchiveMetaNode(XMLFileName);
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Archive meta data retrieved");
                    }

                    if (ConvertToUtf8) {
                        BELMEVELStringFunctions.Convert convert = new BELMEVELStringFunctions.Convert();
                        convert.ConvertFile(XMLFileName, string.Empty);
                        if (Helper.LogRequired) {
                            Helper.WriteLogMessage("XML file converted to UTF-8");
                        }
                    }

                    // Shutdown stop loop
                    if (Helper.UserClosedForm) {
                        process = false;
                        continue;
                    }

                    // Create temp copy of report
                    templateCopyFileName = Path.Combine(ClientTempFolder, "{" + Guid.NewGuid().ToString() + "}" + ".rpt");
                    if (File.Exists(templateCopyFileName)) {
                        File.Delete(templateCopyFileName);
                    }
                    File.Copy(RPTFileName, templateCopyFileName);
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Original template copied to: " + templateCopyFileName);
                    }

                    report = new ReportDocument();
                    report.Load(templateCopyFileName, OpenReportMethod.OpenReportByDefault);
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("New document loaded");
                    }

                    // Shutdown stop loop
                    if (Helper.UserClosedForm) {
                        process = false;
                        continue;
                    }

                    SRSReport.SetDataSource(ref report, XSDFileName, XMLFileName, null, true);
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Main report data source set");
                    }

                    // Shutdown stop loop
                    if (Helper.UserClosedForm) {
                        process = false;
                        continue;
                    }

                    // Create archive control xml document
                    sb = new StringBuilder();
                    sb.Append(string.Format("<DocumentTypeFile>{0}</DocumentTypeFile>", fileDocType));
                    sb.Append(string.Format("<ArchiveDate>{0}</ArchiveDate>", ArchiveDate));
                    sb.Append(string.Format("<ServerFileName>{0}</ServerFileName>", serverFileNameRPT));
                    string CopyRPT = sb.ToString();
                    string CopyPDF = sb.ToString().Replace(serverFileNameRPT, serverFileNamePDF);

                    // 1 exports and posts an RPT, 2 an encrypted PDF, 3 both. Any other value,
                    // including 0 from a failed parse, skips the switch, but the control entry
                    // below is still written.
                    switch (ArchiveType) {
                        case (1):
                            report.ExportToDisk(ExportFormatType.CrystalReport, newRPTFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Document exported to RPT file");
                            }
                            Helper.PostArchiveFiles(CopyRPT, newRPTFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("RPT document copied to server");
                            }
                            break;
                        case (2):
                            report.ExportToDisk(ExportFormatType.PortableDocFormat, newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Document exported to PDF file");
                            }
                            // The PDF is encrypted in place with the PdfEncrypt settings that
                            // GetArchiveDetails read from the record's PrintFlags, and only then
                            // posted.
                            PdfEncrypt.EncryptPDFDocument(newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("PDF file encrypted");
                            }
                            Helper.PostArchiveFiles(CopyPDF, newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("PDF document copied to server");
                            }
                            break;
                        case (3):
                            report.ExportToDisk(ExportFormatType.CrystalReport, newRPTFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Document exported to RPT file");
                            }
                            report.ExportToDisk(ExportFormatType.PortableDocFormat, newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("Document exported to PDF file");
                            }
                            PdfEncrypt.EncryptPDFDocument(newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("PDF file encrypted");
                            }
                            Helper.PostArchiveFiles(CopyRPT, newRPTFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("RPT document copied to server");
                            }
                            Helper.PostArchiveFiles(CopyPDF, newPDFFileName);
                            if (Helper.LogRequired) {
                                Helper.WriteLogMessage("PDF document copied to server");
                            }
                            break;
                    }
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Archive Files copied to server");
                    }

                    // Create archive control file                  
                    sb = new StringBuilder();
                    sb.Append(string.Format("<DocumentType>{0}</DocumentType>", DocumentType));
                    sb.Append(string.Format("<DocumentTypeFile>{0}</DocumentTypeFile>", fileDocType));
                    sb.Append(string.Format("<UniqueId><![CDATA[{0}]]></UniqueId>", UniqueId));
                    sb.Append(string.Format("<XmlFileName><![CDATA[{0}]]></XmlFileName>", XmlFileName));
                    sb.Append(string.Format("<ComputerName>{0}</ComputerName>", ComputerName));
                    sb.Append(string.Format("<ArchiveOper>{0}</ArchiveOper>", ArchiveOper));
                    sb.Append(string.Format("<ArchiveDate>{0}</ArchiveDate>", ArchiveDate));
                    sb.Append(string.Format("<ArchiveTime>{0}</ArchiveTime>", ArchiveTime));
                    sb.Append(string.Format("<ArchiveType>{0}</ArchiveType>", ArchiveType));
                    sb.Append(string.Format("<ServerFileName>{0}</ServerFileName>", serverFileName));
                    sb.Append(metaData);
                    Helper.UpdateArchiveControl(sb.ToString());
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Archive Control record updated");
                    }

                    process = false;

                } while (process);
            } catch {
                throw;
            } finally {
                // Close report and kill references
                if (report != null) {
                    report.Close();
                    report.Dispose();
                }
                report = null;
                sb = null;
                if (!string.IsNullOrEmpty(templateCopyFileName)) {
                    File.Delete(templateCopyFileName);
                }
                // This is the XMLFileName field, the downloaded local copy, not the parameter
                // XmlFileName, which is the pending-folder name recorded in the control entry.
                if (!string.IsNullOrEmpty(XMLFileName)) {
                    File.Delete(XMLFileName);
                }
                if (!string.IsNullOrEmpty(newRPTFileName)) {
                    File.Delete(newRPTFileName);
                }
                if (!string.IsNullOrEmpty(newPDFFileName)) {
                    File.Delete(newPDFFileName);
                }
            }
        }

        // *******************************************************************************
        private void GetArchiveDetails() {
            try {
                // Fills the shared fields from the current record in xmlControl. Later steps build
                // paths from PendingFolder, TemplateName and SchemaName, and lock keys from
                // UniqueId and DocumentType.
                UniqueId = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/UniqueId", "UniqueId", false, string.Empty);
                ArchiveOper = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/ArchiveOper", "ArchiveOper", false, string.Empty);
                ArchiveDate = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/ArchiveDate", "ArchiveDate", false, string.Empty);
                ArchiveTime = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/ArchiveTime", "ArchiveTime", false, string.Empty);
                PendingFolder = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/Folder", "Folder", false, string.Empty);
                TemplateName = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/Template", "Template", false, string.Empty);
                SchemaName = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/Schema", "Schema", false, string.Empty);
                DocumentType = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/DocumentType", "DocumentType", true, string.Empty);

                // The default is "1", meaning RPT only. Text that does not parse leaves
                // ArchiveType at 0, which makes CreateDocumentFile export nothing.
                int.TryParse(Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/ArchiveType", "ArchiveType", true, "1"), out ArchiveType);

                string printFlagsNode = Helper.GetXMLNodeValue(xmlControl, "//SRSDocArchive/PrintFlags", "PrintFlags", false, string.Empty);
                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("Retrieved PrintFlagsNode node");
                }

                string pdfString = string.Empty;
                // Each pair of hex digits becomes one character, for example "313B" becomes "1;".
                // An odd trailing digit is ignored, and a non-hex pair makes byte.Parse throw,
                // which the caller's catch records against the record.
                if (!string.IsNullOrEmpty(printFlagsNode)) {
                    int hexInt = 0;
                    for (int i = 0; i < printFlagsNode.Length / 2; i++) {
                        string temp = new string(new char[] {printFlagsNode[hexInt], printFlagsNode[hexInt+1]});
                        byte b = byte.Parse(temp, System.Globalization.NumberStyles.HexNumber);
                        pdfString = pdfString + ((char)b).ToString();
                        hexInt = hexInt + 2;
                    }
                }
                char[] splitter = {';'};
                // Semicolon-separated parts give the level, the master password and the user
                // password, for example "2;a;b". Empty parts are dropped, so "2;;b" makes "b" the
                // master password. With no parts at all, the PdfEncrypt values set for an earlier
                // record are left in place.
                string[] info = pdfString.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                if (info.Length > 0) {
                    int.TryParse(info[0], out PdfEncrypt.EncryptLevel);
                    if (info.Length > 1) {
                        PdfEncrypt.MasterPassword = info[1];
                    } else {
                        PdfEncrypt.MasterPassword = string.Empty;
                    }
                    if (info.Length > 2) {
                        PdfEncrypt.UserPassword = info[2];
                    } else {
                        PdfEncrypt.UserPassword = string.Empty;
                    }
                }
                if (Helper.LogRequired) {
                    Helper.WriteLogMessage("PDF Encryption Level: " + PdfEncrypt.EncryptLevel);
                }
                // Only the fact that a password was supplied is logged, never its value.
                if (Helper.LogRequired && !string.IsNullOrEmpty(PdfEncrypt.MasterPassword)) {
                    Helper.WriteLogMessage("PDF Encryption password supplied");
                }
            } catch {
                throw;
            }
        }

        // *******************************************************************************
        private string GetArchiveMetaNode(string XMLFileName) {
            // Returns the OuterXml of the first //Documents/ArchiveMetaData node, or an empty
            // string. RemoveChild on the root element requires the node to be a direct child of
            // the root, which holds when Documents is itself the root.
            string metaData = string.Empty;
            try {
                XmlDocument doc = new XmlDocument();
                doc.Load(XMLFileName);

                if (doc.SelectSingleNode("//Documents/ArchiveMetaData") != null) {
                    XmlNode node = doc.SelectSingleNode("//Documents/ArchiveMetaData");

                    metaData = node.OuterXml;

                    doc.DocumentElement.RemoveChild(node);
                    doc.Save(XMLFileName);
                }
                return metaData;
            } catch {
                throw;
            }
        }

        // *******************************************************************************
        private void GetUniqueTempFolder() {
            try {
            // Builds <temp>\<UserCode>\{guid} and creates each level if missing. The new GUID
            // keeps every record's files apart.
            string tempFolder = Path.GetTempPath();
            if (!Directory.Exists(tempFolder)) {
                Directory.CreateDirectory(tempFolder);
            }
            tempFolder = Path.Combine(tempFolder, Helper.UserCode);
            if (!Directory.Exists(tempFolder)) {
                Directory.CreateDirectory(tempFolder);
            }
            tempFolder = Path.Combine(tempFolder, "{" + Guid.NewGuid().ToString() + "}");
            if (!Directory.Exists(tempFolder)) {
                Directory.CreateDirectory(tempFolder);
            }
            ClientTempFolder = tempFolder;
            } catch {
                // Records the id so formMain_Load's finally block releases the record's archive
                // lock, then rethrows to the record's catch in the loop.
                RemoveLockList.Add(UniqueId);
                throw;
            }
        }

        // *******************************************************************************
        private bool TestShutdown() {
            try {
                // Shutdown if form closed
                if (Helper.UserClosedForm) {
                    formClosing fc = new formClosing();
                    fc.Show();
                    return true;
                }

                // Test for shutdown from command session
                Helper.BuildCommandFileName();
                if (!File.Exists(Helper.CommandFileName)) {
                    return false;
                }

                // The whole file is read as ASCII, lowercased, and platform newlines are stripped,
                // so "SHUTDOWN" followed by a newline gives "shutdown" and returns true.
                FileStream fs = File.OpenRead(Helper.CommandFileName);
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, (int)fs.Length);
                fs.Flush();
                fs.Close();
                string command = Encoding.ASCII.GetString(buffer).ToLower();
                command = command.Replace(Environment.NewLine, "");
                if (command == "shutdown") {
                    if (Helper.LogRequired) {
                        Helper.WriteLogMessage("Client shutdown requested");
                    }
                    return true;
                }
                return false;
            } catch (Exception err) {
                throw err;
            }
        }

        // *******************************************************************************
        private delegate void SetProgressText(string DocumentType, string BatchGuid);
        /// <summary>
        /// Called from the worker thread, this re-enters itself on the UI thread through the
        /// synchronous Invoke. It returns only because formMain_Load keeps pumping messages.
        /// </summary>
        private void UpdateMain(string DocumentType, string BatchGuid) {
            if (txtDocType.InvokeRequired) {
                SetProgressText d = new SetProgressText(UpdateMain);
                txtDocType.Invoke(d, new object[] { DocumentType, BatchGuid });
            } else {
                txtDocType.Text = DocumentType;
                txtBatch.Text = BatchGuid;
            }
        }

        // *******************************************************************************
        private delegate void CloseApp();
        /// <summary>
        /// Reached through Invoke from the worker or directly from formMain_Load's finally block.
        /// It shows the last stored error, unloads translations and closes the session before
        /// closing the form, which in turn runs FormClosing and FormClosed.
        /// </summary>
        private void CloseApplication() {
            if (InvokeRequired) {
                CloseApp d = new CloseApp(CloseApplication);
                Invoke(d, null);
            } else {
                if (!string.IsNullOrEmpty(ExceptionMessage)) {
                    MessageBox.Show(ExceptionMessage);
                }
                if (Helper.CCIObject != null) {
                    Helper.CCIObject.UnloadTranslation();
                    Helper.CCIObject.CloseSession(Helper.SYSPROSession);
                }
                Close();
            }
        }

        // *******************************************************************************
        private class cInvalidCompanyType {
            public string CompanyId {
                get; set;
            }
            public string DocumentType {
                get; set;
            }

            public cInvalidCompanyType(string CompanyId, string DocumentType) {
                this.CompanyId = CompanyId;
                this.DocumentType = DocumentType;
            }
        }
        /// <summary>
        /// Unique ids whose archive lock formMain_Load's finally block must release.
        /// GetUniqueTempFolder adds to it on failure.
        /// </summary>
        List<string> RemoveLockList;
        List<cInvalidCompanyType> InvalidList;
        /// <summary>
        /// Set by GetArchiveDetails for each record and read by CreateDocumentFile's switch and
        /// control entry.
        /// </summary>
        int ArchiveType;
        /// <summary>
        /// Set once in formMain_Load from the marker file and read for every document.
        /// </summary>
        bool ConvertToUtf8;
        formClosing frmShutdown = null;
        /// <summary>
        /// Set on a shutdown found in the batch loop or after it, and never reset. Once set,
        /// pending folders are kept and GetNextRecord is false, so the loop ends.
        /// </summary>
        bool ShutDownRequested = false;
    }
}
