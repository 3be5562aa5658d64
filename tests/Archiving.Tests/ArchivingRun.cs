/*
 * Drives the archiving program end to end for tests. The constructor builds a throwaway folder
 * tree and copies the built program into it. Start writes the command file and launches the
 * program with environment variables that point its registry and temp folder into that tree. The
 * other methods wait on the process, find and act on its X windows through xdotool and libX11, and
 * read what was archived. Dispose kills a still-running process and deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace BraviVel.Tests
{
    // One run of Archiving.exe as the ERP starts it, in a work folder of its own: the program's folder, the
    // registry entries of the ERP's and Java's installers, the command file, and the CCI stand-in's data folder.
    // Mono runs it under the program's name, as Windows would, so that the one-instance check sees other runs.
    public sealed class ArchivingRun : IDisposable
    {
        /// <summary>
        /// Copies the running host executable once per test process to a file named Archiving, so
        /// the started program's process name matches. Lazy delays the copy until the first Start
        /// and shares it with every later run.
        /// </summary>
        private static readonly Lazy<string> Runtime = new Lazy<string>(() =>
        {
            string runtime = Path.Combine(Path.GetTempPath(), "archiving-runtime", "Archiving");
            Directory.CreateDirectory(Path.GetDirectoryName(runtime));
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime, true);
            return runtime;
        });
        public const string DocumentType = "AR Invoice";
        /// <summary>
        /// Each run gets a new GUID-named folder, so runs never share files; every other path here
        /// lies below it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "archiving-" + Guid.NewGuid().ToString("N"));
        public string ProgramFolder { get { return Path.Combine(Folder, "program"); } }
        public string Data { get { return Path.Combine(Folder, "data"); } }
        public string Temp { get { return Path.Combine(Folder, "temp"); } }
        public string CommandFile { get { return Path.Combine(Folder, "command.xml"); } }
        public string ShutdownFile { get { return Path.Combine(Folder, @".\settings\ADMIN_SRSDoc_ArchiveCommand.txt"); } }
        /// <summary>
        /// When set, Start passes this as LANG; when null, the program inherits the test's value.
        /// </summary>
        public string Locale;
        /// <summary>
        /// Written to CommandFile at each Start, so a test may change it between construction and
        /// Start.
        /// </summary>
        public string Command;
        private Process Process;

        public ArchivingRun()
        {
            Command = "<DocumentArchiving><UniqueId/><TimeOut Required='false' UserCount='1'/><Credentials>" +
                "<Operator OperCode='ADMIN' NetOperCode='ADMIN' Group='' PrimaryRole='' Administrator='true'>ADMIN</Operator>" +
                "<OperatorName>Administrator</OperatorName>" +
                "<Company ModuleInstalled='true' LanguageCode='EN' ShortDateFormat='dd/mm/yyyy'>A</Company>" +
                "<CompanyName>Sample Company</CompanyName><Parent/><ClientServer>false</ClientServer><PortNumber>30000</PortNumber>" +
                "<ipAddress>127.0.0.1</ipAddress><Server>" + Data + "</Server><IniFile/><WrkFile/></Credentials></DocumentArchiving>";
            foreach (string folder in new[] { ProgramFolder, Temp, Path.Combine(Data, "Pending"), Path.Combine(Data, "Archive", "A"), RegistryKey("javasoft/prefs") })
            {
                Directory.CreateDirectory(folder);
            }
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Copies every DLL, plus Archiving.exe and its side files such as
            // Archiving.exe.config, from the test's output folder.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "Archiving.exe*")))
            {
                File.Copy(file, Path.Combine(ProgramFolder, Path.GetFileName(file)));
            }
            // Registers ProgramFolder as BaseDir; a test may call SetBaseDir again to point it
            // elsewhere.
            SetBaseDir(ProgramFolder);
            File.WriteAllText(Path.Combine(Data, "DocumentTypes.txt"), DocumentType);
            File.WriteAllText(Path.Combine(Data, "Archive", "A", "ArchiveControl.xml"), "<ArchiveControl/>");
        }

        public string RegistryKey(string Key)
        {
            // Mono's file-based registry keeps one folder for each key, under
            // LocalMachine/software below the folder named by MONO_REGISTRY_PATH.
            return Path.Combine(Folder, "registry", "LocalMachine", "software", Key);
        }

        public void SetBaseDir(string BaseDir)
        {
            // Overwrites values.xml, so only the latest BaseDir remains.
            Directory.CreateDirectory(RegistryKey("syspro/e.net solutions"));
            File.WriteAllText(Path.Combine(RegistryKey("syspro/e.net solutions"), "values.xml"),
                "<values><value name=\"BaseDir\" type=\"string\">" + BaseDir + "</value></values>");
        }

        // A pending archive control record with one XML file a customer, beside its template and schema
        public string AddPending(string Id, string DocumentType, int ArchiveType, string PrintFlags, params string[] Customers)
        {
            string folder = Path.Combine(Data, "Pending", Id);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Invoice.rpt"), "Invoice template");
            File.WriteAllText(Path.Combine(folder, "Invoice.xsd"), "<xs:schema id='Documents' xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
                "<xs:element name='Documents'><xs:complexType><xs:sequence><xs:element name='Invoice' maxOccurs='unbounded'><xs:complexType>" +
                "<xs:sequence><xs:element name='InvoiceNumber' type='xs:int'/><xs:element name='CustomerName' type='xs:string'/></xs:sequence>" +
                "</xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>");
            string files = string.Empty;
            // Customers are numbered from 0, so two customers give Invoice0.xml and Invoice1.xml,
            // each listed as an XMLFile.
            for (int i = 0; i < Customers.Length; i++)
            {
                File.WriteAllText(Path.Combine(folder, "Invoice" + i + ".xml"), "<Documents><ArchiveMetaData><Customer>" + Customers[i] + "</Customer></ArchiveMetaData>" +
                    "<Invoice><InvoiceNumber>1</InvoiceNumber><CustomerName>" + Customers[i] + "</CustomerName></Invoice></Documents>");
                files += "<XMLFile>Invoice" + i + ".xml</XMLFile>";
            }
            File.WriteAllText(Path.Combine(folder, "Control.xml"), "<SRSDocArchive><UniqueId>" + Id + "</UniqueId><ArchiveOper>ADMIN</ArchiveOper>" +
                "<ArchiveDate>2026-12-10</ArchiveDate><ArchiveTime>09:30:00</ArchiveTime><Folder>Pending/" + Id + "</Folder>" +
                "<Template>Invoice.rpt</Template><Schema>Invoice.xsd</Schema><DocumentType>" + DocumentType + "</DocumentType>" +
                "<ArchiveType>" + ArchiveType + "</ArchiveType><PrintFlags>" + PrintFlags + "</PrintFlags><XMLFiles>" + files + "</XMLFiles></SRSDocArchive>");
            return folder;
        }

        public void Start(string Arguments)
        {
            File.WriteAllText(CommandFile, Command);
            // Only the program path is quoted; Arguments is appended as given, so it must quote
            // its own paths that contain spaces.
            ProcessStartInfo start = new ProcessStartInfo(Runtime.Value, "\"" + Path.Combine(ProgramFolder, "Archiving.exe") + "\" " + Arguments);
            start.UseShellExecute = false;
            start.WorkingDirectory = Folder;
            // Points Mono's registry at this run's folder, so the program reads the BaseDir
            // written above.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["TMPDIR"] = Temp;
            if (Locale != null)
            {
                start.EnvironmentVariables["LANG"] = Locale;
            }
            // Does not wait; Ends, WaitUntil and the window helpers watch the running process
            // afterwards.
            Process = Process.Start(start);
        }

        public bool Ends(int Seconds = 60)
        {
            // Returns false if the program is still running after Seconds; it is left running
            // until Dispose.
            return Process.WaitForExit(Seconds * 1000);
        }

        public bool WaitUntil(Func<bool> Condition)
        {
            // Polls every 100 ms for up to 60 seconds, and returns true on the first poll where
            // Condition holds.
            for (DateTime end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(100))
            {
                if (Condition())
                {
                    return true;
                }
            }
            return false;
        }

        // The X window named Name (a form or a message box by its caption, a control by its text), once it shows.
        // One xdotool waits for it, so that no short-lived process ends while the program checks the running ones;
        // it is started again when it dies on BadWindow, as it does when another window closes while it searches.
        public string Window(string Name)
        {
            for (DateTime end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(100))
            {
                // xdotool reads Name as a regular expression, anchored here with ^ and $, so
                // characters such as . or ( keep their regex meaning.
                using (Process search = Xdotool("search --sync --name \"^" + Name + "$\""))
                {
                    // Waits only for the time left before the deadline; on timeout it kills the
                    // search and returns an empty string.
                    if (!search.WaitForExit((int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds)))
                    {
                        search.Kill();
                        break;
                    }
                    // When several windows match, only the first id is used; empty output leads to
                    // another try.
                    string window = search.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
                    if (window.Length > 0)
                    {
                        return window;
                    }
                }
            }
            return string.Empty;
        }

        public bool Shows(string Name)
        {
            return Window(Name).Length > 0;
        }

        public void Click(string Name)
        {
            // Moves the pointer 5 pixels right and down inside the window, then clicks the left
            // button.
            Xdotool("mousemove --window " + Window(Name) + " 5 5 click 1").WaitForExit();
        }

        // Closes the X window named Name as a window manager does when the user closes it: WM_DELETE_WINDOW
        public void Close(string Name)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // In X11, type 33 is ClientMessage and format 32 means the data is read as longs;
            // long.Parse throws if Window returned an empty string.
            ClientMessage message = new ClientMessage { Type = 33, Display = display, Window = new IntPtr(long.Parse(Window(Name))), Format = 32 };
            message.MessageType = XInternAtom(display, "WM_PROTOCOLS", false);
            message.Protocol = XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, message.Window, false, IntPtr.Zero, ref message);
            XCloseDisplay(display);
        }

        /// <summary>
        /// Mirrors XClientMessageEvent on 64-bit: 192 bytes is the size of the XEvent union, and
        /// Protocol falls on data.l[0] at offset 56.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct ClientMessage
        {
            public int Type;
            public IntPtr Serial;
            public int SendEvent;
            public IntPtr Display, Window, MessageType;
            public int Format;
            public IntPtr Protocol;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr Name);
        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr Display, string Name, bool OnlyIfExists);
        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr Display, IntPtr Window, bool Propagate, IntPtr Mask, ref ClientMessage Event);
        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr Display);

        private static Process Xdotool(string Arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", Arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        /// <summary>
        /// Returns an empty array until the AR_Invoice folder under company A exists.
        /// </summary>
        public string[] Archived(string Pattern)
        {
            string folder = Path.Combine(Data, "Archive", "A", "AR_Invoice");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, Pattern) : new string[0];
        }

        public XmlDocument Table(string FileName)
        {
            XmlDocument table = new XmlDocument();
            table.Load(Path.Combine(Data, FileName));
            return table;
        }

        public void Dispose()
        {
            // Waits for the killed process to exit before its folder is deleted.
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }
}
