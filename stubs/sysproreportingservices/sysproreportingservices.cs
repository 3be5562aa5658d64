// Stand-in for the ERP's CCI session object (sysproreportingservices), the COM object of the ERP's client
// that runs the ERP's business objects on its application server. It holds only what the program calls and
// keeps the server's data in a folder, named by <Serv> when the session opens:
//   Pending/<UniqueId>/Control.xml  a pending archive control record, beside its template, schema and XML files;
//                                   Lock and Error.txt beside it are the record's lock and its saved error
//   ResourceLocks.txt               the document types under a resource lock, one a line
//   DocumentTypes.txt               the valid document types, one a line
//   Archive/<CompanyId>/            ArchiveControl.xml, the company's archive control table, and the archived
//                                   files under <DocumentTypeFile>/
//   Actions.xml, ToDo.xml           the To Do list's actions and messages
//   Translations/<language>.txt     lines of text=translation
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace sysproreportingservices
{
    public enum ClientServer { ClientServerModel, Classic }

    public interface sysproreportingservices
    {
        ClientServer ClientServer { get; set; }
        string InitializeSession(string XmlIn);
        void LoadTranslation(string LanguageCode);
        string Translate(string Text);
        string CallSYSPRO(string XmlParameters, string XmlIn);
        void UnloadTranslation();
        void CloseSession(string SessionId);
    }

    public class sysproreportingservicesClass : sysproreportingservices
    {
        private string DataFolder;
        private string Session;
        private Dictionary<string, string> Translations = new Dictionary<string, string>();

        public ClientServer ClientServer { get; set; }

        public string InitializeSession(string XmlIn)
        {
            string folder = Load(XmlIn).SelectSingleNode("//Serv").InnerText;
            if (!Directory.Exists(folder))
            {
                throw new Exception("Unable to connect to the server '" + folder + "'.");
            }
            DataFolder = folder;
            Session = Guid.NewGuid().ToString();
            return Session;
        }

        public void LoadTranslation(string LanguageCode)
        {
            string file = Path.Combine(DataFolder, "Translations", LanguageCode + ".txt");
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    Translations[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }

        public string Translate(string Text)
        {
            string translated;
            return Translations.TryGetValue(Text, out translated) ? translated : Text;
        }

        public void UnloadTranslation()
        {
            Translations.Clear();
        }

        public void CloseSession(string SessionId)
        {
            if (SessionId == Session)
            {
                Session = null;
            }
        }

        // XmlParameters, when not empty, names a client file: with objecttype f the answer is written into it,
        // and with ObjectDirection i its content is sent to the server.
        public string CallSYSPRO(string XmlParameters, string XmlIn)
        {
            if (Session == null)
            {
                throw new Exception("No session is open.");
            }
            XmlDocument request = Load(XmlIn);
            string clientFile = null, fileIn = null;
            if (!string.IsNullOrEmpty(XmlParameters))
            {
                XmlDocument parameters = Load(XmlParameters);
                clientFile = parameters.SelectSingleNode("//filename").InnerText;
                if (Value(parameters, "//ObjectDirection") == "i")
                {
                    fileIn = File.ReadAllText(clientFile);
                    clientFile = null;
                }
            }
            try
            {
                string company = Value(request, "//FunctionCredentials/CompanyID");
                switch (Value(request, "//FunctionObject"))
                {
                    case "COMQSR":
                        return Query(request, company, clientFile);
                    case "COMTSR":
                        Update(request, company, fileIn);
                        return "<SetupComtsr/>";
                    case "COMFND":
                        return FindActions(Value(request, "//Where/Expression/Value"));
                    case "SWSTAD":
                        return PostActions(request);
                    case "SWSTMG":
                        XmlDocument toDo = Table("ToDo.xml", "ToDo");
                        foreach (XmlNode message in request.SelectNodes("//FunctionXMLIn/PostMessages/Message"))
                        {
                            toDo.DocumentElement.AppendChild(toDo.ImportNode(message, true));
                        }
                        toDo.Save(Path.Combine(DataFolder, "ToDo.xml"));
                        return "<PostMessages><ItemsProcessed>1</ItemsProcessed></PostMessages>";
                    default:
                        throw new Exception("Business object '" + Value(request, "//FunctionObject") + "' not found.");
                }
            }
            catch (Exception ex)
            {
                XmlDocument error = Load("<SetupComtsr><ErrorMessage/></SetupComtsr>");
                error.DocumentElement.FirstChild.InnerText = ex.Message;
                return error.OuterXml;
            }
        }

        private string Query(XmlDocument request, string company, string clientFile)
        {
            switch (Value(request, "//Key/FileType"))
            {
                case "AC":
                    string id = Value(request, "//Option/Id");
                    foreach (string folder in Directory.GetDirectories(Path.Combine(DataFolder, "Pending")).OrderBy(f => f))
                    {
                        if ((id.Length == 0 || Path.GetFileName(folder) == id) && !File.Exists(Path.Combine(folder, "Lock")) && !File.Exists(Path.Combine(folder, "Error.txt")))
                        {
                            File.WriteAllText(Path.Combine(folder, "Lock"), Session);
                            XmlDocument control = new XmlDocument();
                            control.Load(Path.Combine(folder, "Control.xml"));
                            File.AppendAllLines(Path.Combine(DataFolder, "ResourceLocks.txt"), new[] { Value(control, "//DocumentType") });
                            return control.DocumentElement.OuterXml;
                        }
                    }
                    return "<SRSDocArchive/>";
                case "CT":
                    string documentType = Value(request, "//Option/DocumentType");
                    string typesFile = Path.Combine(DataFolder, "DocumentTypes.txt");
                    if (!File.Exists(typesFile) || !File.ReadAllLines(typesFile).Contains(documentType))
                    {
                        return "<SRSDocArchive><ErrorMessage>Document type not found</ErrorMessage></SRSDocArchive>";
                    }
                    if (!File.Exists(Path.Combine(DataFolder, "Archive", company, "ArchiveControl.xml")))
                    {
                        return "<SRSDocArchive><InvalidCompanyList>" + company + "</InvalidCompanyList></SRSDocArchive>";
                    }
                    return "<SRSDocArchive/>";
                default:
                    // RF, SF and AX: the file at the given path, into the client file
                    string file = Path.Combine(DataFolder, Value(request, "//Option/path"));
                    if (File.Exists(file))
                    {
                        File.Copy(file, clientFile, true);
                    }
                    return string.Empty;
            }
        }

        private void Update(XmlDocument request, string company, string fileIn)
        {
            string uniqueId = Value(request, "//Parameters/UniqueId");
            string pending = Path.Combine(DataFolder, "Pending", uniqueId);
            string action = Value(request, "//Parameters/Action");
            if (request.SelectSingleNode("//Parameters/UniqueId") != null && (uniqueId.Length == 0 || !Directory.Exists(pending)))
            {
                throw new Exception("Pending archive '" + uniqueId + "' not found.");
            }
            string archive = Path.Combine(DataFolder, "Archive", company);
            switch (action)
            {
                case "CD":
                    string folder = Path.Combine(archive, Value(request, "//DocumentTypeFile"));
                    string hex = Value(request, "//FileData");
                    byte[] data = new byte[hex.Length / 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    }
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, Value(request, "//ServerFileName")), data);
                    break;
                case "UC":
                    XmlDocument table = new XmlDocument();
                    table.Load(Path.Combine(archive, "ArchiveControl.xml"));
                    XmlElement record = table.CreateElement("Record");
                    foreach (XmlNode field in request.SelectSingleNode("//Parameters").ChildNodes)
                    {
                        if (field.Name != "Action")
                        {
                            record.AppendChild(table.ImportNode(field, true));
                        }
                    }
                    table.DocumentElement.AppendChild(record);
                    table.Save(Path.Combine(archive, "ArchiveControl.xml"));
                    break;
                case "DF":
                    Directory.Delete(pending, true);
                    break;
                case "RL":
                    File.Delete(Path.Combine(pending, "Lock"));
                    break;
                case "RR":
                    string locks = Path.Combine(DataFolder, "ResourceLocks.txt");
                    List<string> lines = File.Exists(locks) ? File.ReadAllLines(locks).ToList() : new List<string>();
                    lines.Remove(Value(request, "//Parameters/DocumentType"));
                    File.WriteAllLines(locks, lines);
                    break;
                case "AE":
                    File.WriteAllText(Path.Combine(pending, "Error.txt"), fileIn);
                    break;
                default:
                    throw new Exception("Action '" + action + "' not found.");
            }
        }

        private string FindActions(string description)
        {
            XmlNodeList rows = Table("Actions.xml", "Actions").SelectNodes("//Action[Description='" + description + "']");
            string result = "<SwsAction><RowsReturned>" + rows.Count + "</RowsReturned>";
            foreach (XmlNode row in rows)
            {
                result += "<Row>" + row.InnerXml + "</Row>";
            }
            return result + "</SwsAction>";
        }

        private string PostActions(XmlDocument request)
        {
            XmlDocument actions = Table("Actions.xml", "Actions");
            string result = "<PostActions>";
            foreach (XmlNode action in request.SelectNodes("//FunctionXMLIn/PostActions/Action"))
            {
                XmlNode posted = actions.ImportNode(action, true);
                XmlNode actionId = posted.SelectSingleNode("ActionId");
                if (actionId == null)
                {
                    actionId = posted.PrependChild(actions.CreateElement("ActionId"));
                    actionId.InnerText = (actions.DocumentElement.ChildNodes.Count + 1).ToString();
                }
                XmlNode existing = actions.SelectSingleNode("//Action[ActionId='" + actionId.InnerText + "']");
                if (existing != null)
                {
                    actions.DocumentElement.ReplaceChild(posted, existing);
                }
                else
                {
                    actions.DocumentElement.AppendChild(posted);
                }
                result += "<Action><ActionId>" + actionId.InnerText + "</ActionId></Action>";
            }
            actions.Save(Path.Combine(DataFolder, "Actions.xml"));
            return result + "</PostActions>";
        }

        private XmlDocument Table(string FileName, string Root)
        {
            XmlDocument table = new XmlDocument();
            string file = Path.Combine(DataFolder, FileName);
            if (File.Exists(file))
            {
                table.Load(file);
            }
            else
            {
                table.AppendChild(table.CreateElement(Root));
            }
            return table;
        }

        private static XmlDocument Load(string Xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(Xml);
            return document;
        }

        private static string Value(XmlDocument Document, string Path)
        {
            XmlNode node = Document.SelectSingleNode(Path);
            return node == null ? string.Empty : node.InnerText.Trim();
        }
    }
}
