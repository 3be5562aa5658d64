/*
 * Drives the archiving program end to end, one ArchivingRun per test. Each test seeds pending
 * batches with AddPending and edits the command text, files, folders, registry folder or locale.
 * It then starts the program with command-line arguments and checks the window texts, whether the
 * process ends, and what is left on disk. AssertUntouched is the shared check for a batch that
 * must stay queued. Order matters: everything the program reads must be in place before Start, and
 * files are only checked after Ends, Shows or WaitUntil has returned true.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BraviVel.Tests
{
    // Each job of the program, run as the ERP runs it. The program allows one instance at a time, so the tests of
    // this class, which xunit runs one after another, are the only ones that start it.
    public class JobTests
    {
        /// <summary>
        /// The caption that every failed start-up or refused command file is expected to show.
        /// </summary>
        private const string ProgramCaption = "BELMEVEL Document Archive Services";
        /// <summary>
        /// The label of the button the stop test clicks; it is also a translation key in the last
        /// test.
        /// </summary>
        private const string StopButton = "Stop SRS Document Archiving";
        /// <summary>
        /// The text expected in a To Do message, and also the key that the translation test
        /// replaces.
        /// </summary>
        private const string ToDoMessage = "An Error occurred creating the archive document. Please check the Pending Archive Viewer for details.";

        /// <summary>
        /// Turns each character into its UTF-16 code in at least two upper-case hex digits, so "1;"
        /// becomes "313B". A character above 0xFF gives four digits.
        /// </summary>
        private static string Hex(string Text)
        {
            return string.Concat(Text.Select(c => ((int)c).ToString("X2")));
        }

        /// <summary>
        /// A batch counts as untouched when its Control.xml is still there and it has neither a
        /// Lock nor an Error.txt. Runs that fail, stop or are refused must leave their batch this
        /// way.
        /// </summary>
        private static void AssertUntouched(string Pending)
        {
            Assert.True(File.Exists(Path.Combine(Pending, "Control.xml")));
            Assert.False(File.Exists(Path.Combine(Pending, "Lock")));
            Assert.False(File.Exists(Path.Combine(Pending, "Error.txt")));
        }

        /// <summary>
        /// The cases are no argument, a file that doesn't exist, the real command file, and the
        /// real file followed by an extra word. Only the plain command.xml case ends with the
        /// command file gone.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData("missing.xml", true)]
        [InlineData("command.xml", false)]
        [InlineData("command.xml devenv", true)]
        public void ACommandFileThatCannotBeReadEndsWithAMessage(string Arguments, bool CommandFileKept)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                // With the CompanyName element taken out, even the case that names the real
                // command file must end at the caption message without touching the batch.
                run.Command = run.Command.Replace("<CompanyName>Sample Company</CompanyName>", "");
                run.Start(Arguments);
                Assert.True(run.Shows(ProgramCaption));
                Assert.Equal(CommandFileKept, File.Exists(run.CommandFile));
                AssertUntouched(pending);
            }
        }

        /// <summary>
        /// Each case removes one thing the program needs at start-up. These are the Crystal Reports
        /// engine assembly beside the program, the javasoft key (held by the run as a folder), or a
        /// usable base folder, which is pointed at the run's root folder.
        /// </summary>
        [Theory]
        [InlineData("crystal runtime")]
        [InlineData("java runtime")]
        [InlineData("base folder")]
        public void AFailedStartUpCheckEndsWithAMessage(string Missing)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                switch (Missing)
                {
                    case "crystal runtime":
                        File.Delete(Path.Combine(run.ProgramFolder, "CrystalDecisions.CrystalReports.Engine.dll"));
                        break;
                    case "java runtime":
                        Directory.Delete(run.RegistryKey("javasoft"), true);
                        break;
                    default:
                        run.SetBaseDir(run.Folder);
                        break;
                }
                run.Start("command.xml");
                Assert.True(run.Shows(ProgramCaption));
                AssertUntouched(pending);
            }
        }

        [Fact]
        public void ASecondInstanceEndsItself()
        {
            // Two separate runs. The first starts with no command file, so it stays at its caption
            // message and holds the single instance. The second, given a real command file, must
            // end on its own and leave both the file and its batch in place.
            using (ArchivingRun first = new ArchivingRun())
            using (ArchivingRun second = new ArchivingRun())
            {
                first.Start("");
                Assert.True(first.Shows(ProgramCaption));
                string pending = second.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                second.Start("command.xml");
                Assert.True(second.Ends());
                Assert.True(File.Exists(second.CommandFile));
                AssertUntouched(pending);
            }
        }

        [Fact]
        public void AFailedConnectionEndsTheProgramWithAMessage()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                // Replaces the data path inside the command with a folder that doesn't exist, so
                // the connection the program opens fails.
                run.Command = run.Command.Replace(run.Data, Path.Combine(run.Folder, "no server"));
                run.Start("command.xml");
                Assert.True(run.Shows("SYSPRO Document Archiving"));
                // The message box must be dismissed before the process can end, so each poll
                // clicks OK again and then checks for the exit.
                Assert.True(run.WaitUntil(() => { run.Click("OK"); return run.Ends(1); }));
                AssertUntouched(pending);
            }
        }

        [Fact]
        public void PendingArchivesAreArchivedByTheirArchiveType()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                run.AddPending("P2", ArchivingRun.DocumentType, 2, "", "Hill Top Cycles");
                // P3 carries two documents, so the three batches give four control records in
                // queue order. The archive types 1, 2 and 3 set which files each record gets.
                run.AddPending("P3", ArchivingRun.DocumentType, 3, "", "Mountain Gear", "Cycle Path");
                run.Start("command.xml");
                Assert.True(run.Ends());

                // A finished run deletes the command file, leaves no pending folder and releases
                // every resource lock, so the lock file is blank.
                Assert.False(File.Exists(run.CommandFile));
                Assert.Empty(Directory.GetDirectories(Path.Combine(run.Data, "Pending")));
                Assert.Empty(File.ReadAllText(Path.Combine(run.Data, "ResourceLocks.txt")).Trim());
                XmlNodeList records = run.Table("Archive/A/ArchiveControl.xml").SelectNodes("//Record");
                Assert.Equal(new[] { "Bayside Bikes", "Hill Top Cycles", "Mountain Gear", "Cycle Path" }, records.Cast<XmlNode>().Select(r => r.SelectSingleNode("ArchiveMetaData/Customer").InnerText));
                foreach (XmlNode record in records)
                {
                    string file = run.Archived(record["ServerFileName"].InnerText + ".*").FirstOrDefault();
                    string archiveType = record["ArchiveType"].InnerText;
                    // Type 1 keeps only the .rpt, type 2 only the .pdf, and type 3 both. For a
                    // type 2 record, archiveType != "2" is false, so no .rpt is expected; != "1"
                    // is true, so a .pdf is.
                    Assert.Equal(archiveType != "2", File.Exists(Path.ChangeExtension(file, ".rpt")));
                    Assert.Equal(archiveType != "1", File.Exists(Path.ChangeExtension(file, ".pdf")));
                }
                // The first record's report must carry the invoice data but not the
                // ArchiveMetaData section that the Customer check above reads from.
                string report = File.ReadAllText(run.Archived(records[0]["ServerFileName"].InnerText + ".rpt")[0]);
                Assert.Contains("<CustomerName>Bayside Bikes</CustomerName>", report);
                Assert.DoesNotContain("ArchiveMetaData", report);
            }
        }

        [Fact]
        public void PrintFlagsEncryptThePdf()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                // The print flags go in as hex text. With "1;Master;User" the archived PDF must
                // fail to open without a password and open with User.
                run.AddPending("P1", ArchivingRun.DocumentType, 2, Hex("1;Master;User"), "Bayside Bikes");
                run.Start("command.xml");
                Assert.True(run.Ends());
                string pdf = run.Archived("*.pdf").Single();
                Assert.ThrowsAny<Exception>(() => PdfReader.Open(pdf, PdfDocumentOpenMode.Import));
                Assert.Equal(1, PdfReader.Open(pdf, "User", PdfDocumentOpenMode.Import).PageCount);
            }
        }

        [Fact]
        public void DoubleByteXmlIsConvertedToUtf8BeforeRendering()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "");
                // The bytes are code page 932, a double-byte encoding, while the declaration
                // claims Windows-1252. The name only survives if the run converts the file before
                // rendering.
                File.WriteAllBytes(Path.Combine(pending, "Invoice0.xml"), Encoding.GetEncoding(932).GetBytes(
                    "<?xml version='1.0' encoding='Windows-1252'?><Documents><Invoice><InvoiceNumber>1</InvoiceNumber><CustomerName>日本東京</CustomerName></Invoice></Documents>"));
                // Both the empty lang_doublebyte.txt beside the program and the ja_JP.SJIS locale
                // are set before Start. The .rpt must then hold the same name.
                File.WriteAllText(Path.Combine(run.ProgramFolder, "lang_doublebyte.txt"), "");
                run.Locale = "ja_JP.SJIS";
                run.Start("command.xml");
                Assert.True(run.Ends());
                Assert.Contains("<CustomerName>日本東京</CustomerName>", File.ReadAllText(run.Archived("*.rpt").Single()));
            }
        }

        // An unknown document type fails each record; a company without an archive control table fails the first
        // record of the type with a To Do message, and the next ones without
        [Theory]
        [InlineData("AP Invoice", true, "Document type 'AP Invoice' not valid.", 2)]
        [InlineData(ArchivingRun.DocumentType, false, "The company 'A - Sample Company' does not have an archive control table", 1)]
        public void TheArchiveControlTableIsChecked(string DocumentType, bool CompanyHasTable, string Error, int ToDoMessages)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string[] pending = { run.AddPending("P1", DocumentType, 1, "", "Bayside Bikes"), run.AddPending("P2", DocumentType, 1, "", "Cycle Path") };
                if (!CompanyHasTable)
                {
                    File.Delete(Path.Combine(run.Data, "Archive", "A", "ArchiveControl.xml"));
                }
                run.Start("command.xml");
                // These runs finish by showing an OK message instead of ending, so the files are
                // checked while it shows.
                Assert.True(run.Shows("OK"));
                foreach (string folder in pending)
                {
                    // StartsWith, because Error.txt may carry more text after the reason.
                    Assert.StartsWith(Error, File.ReadAllText(Path.Combine(folder, "Error.txt")));
                }
                // Unknown type gives two messages, one per record; a missing control table gives
                // one for both records. Nothing is archived in either case.
                Assert.Equal(ToDoMessages, run.Table("ToDo.xml").SelectNodes("/ToDo/Message").Count);
                Assert.Empty(run.Archived("*"));
            }
        }

        // The To Do message goes under the archiving action: the one found by its description, else a new one
        [Theory]
        [InlineData(false, "1")]
        [InlineData(true, "7")]
        public void AFailingRecordIsReportedToTheToDoList(bool ActionExists, string ActionId)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                // Without the report template the single record fails with a fixed reason in
                // Error.txt.
                File.Delete(Path.Combine(pending, "Invoice.rpt"));
                if (ActionExists)
                {
                    // Seeds action 7 with the matching description. The message must reuse it and
                    // no second action may be added. Without it the run creates action 1.
                    File.WriteAllText(Path.Combine(run.Data, "Actions.xml"), "<Actions><Action><ActionId>7</ActionId><Description>SRS Document Archiving</Description></Action></Actions>");
                }
                run.Start("command.xml");
                Assert.True(run.Shows("OK"));
                Assert.Equal("Report template file not found", File.ReadAllText(Path.Combine(pending, "Error.txt")).Trim());
                XmlDocument actions = run.Table("Actions.xml");
                Assert.Equal(ActionId, actions.SelectSingleNode("//Action[Description='SRS Document Archiving']/ActionId").InnerText);
                Assert.Equal(1, actions.SelectNodes("//Action").Count);
                // Only the created action has a ProgramToCall (SRSPB2); the seeded one has none,
                // so the null-conditional gives null.
                Assert.Equal(ActionExists ? null : "SRSPB2", actions.SelectSingleNode("//Action/ProgramToCall")?.InnerText);
                XmlNode message = run.Table("ToDo.xml").SelectSingleNode("/ToDo/Message");
                Assert.Equal(ActionId, message["ActionId"].InnerText);
                Assert.Equal(ToDoMessage, message["Message"].InnerText);
            }
        }

        // The Stop button ends the program; closing the window stops the run, shows the closing form and releases the
        // lock too, but Mono then keeps the process in Application.Run
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheUserStopsAfterTheCurrentStep(bool ByStopButton)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                // 300 documents in one batch keep the run busy long enough to stop it once the
                // first .rpt exists. The record count must then lie from 1 to 299, so some but not
                // all documents were archived.
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", Enumerable.Repeat("Bayside Bikes", 300).ToArray());
                run.Start("command.xml");
                Assert.True(run.WaitUntil(() => run.Archived("*.rpt").Length > 0));
                if (ByStopButton)
                {
                    run.Click(StopButton);
                    Assert.True(run.Ends());
                }
                else
                {
                    run.Close("BELMEVEL SRS Document Archiving");
                    Assert.True(run.Shows("BELMEVEL SRS Document Archiving - Stopping"));
                    // The process isn't expected to end on this path, so the test waits for the
                    // lock to go instead.
                    Assert.True(run.WaitUntil(() => !File.Exists(Path.Combine(pending, "Lock"))));
                }
                AssertUntouched(pending);
                Assert.InRange(run.Table("Archive/A/ArchiveControl.xml").SelectNodes("//Record").Count, 1, 299);
            }
        }

        // Closing the window while the batch's last document is created skips that document, so the batch stays pending
        [Fact]
        public void ClosingTheWindowDuringTheLastDocumentKeepsTheBatch()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                // 100000 invoices in one XML make the single document slow to create. An XML file
                // showing up anywhere under the temp folder marks that creation has begun, and the
                // window is closed then.
                File.WriteAllText(Path.Combine(pending, "Invoice0.xml"), "<Documents>" + string.Concat(Enumerable.Repeat(
                    "<Invoice><InvoiceNumber>1</InvoiceNumber><CustomerName>Bayside Bikes</CustomerName></Invoice>", 100000)) + "</Documents>");
                run.Start("command.xml");
                Assert.True(run.WaitUntil(() => Directory.GetFiles(run.Temp, "*.xml", SearchOption.AllDirectories).Length > 0));
                run.Close("BELMEVEL SRS Document Archiving");
                Assert.True(run.WaitUntil(() => !File.Exists(Path.Combine(pending, "Lock"))));
                // No archived file and an untouched batch show that the half-made document was
                // dropped, not kept.
                Assert.Empty(run.Archived("*"));
                AssertUntouched(pending);
            }
        }

        [Fact]
        public void AShutdownCommandStopsTheRun()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                string pending = run.AddPending("P1", ArchivingRun.DocumentType, 1, "", Enumerable.Repeat("Bayside Bikes", 300).ToArray());
                // The file already holds "shutdown" at start and archiving still begins. Rewriting
                // it with a trailing newline must make the run end and delete the file, with only
                // part of the batch archived.
                File.WriteAllText(run.ShutdownFile, "shutdown");
                run.Start("command.xml");
                Assert.True(run.WaitUntil(() => run.Archived("*.rpt").Length > 0));
                File.WriteAllText(run.ShutdownFile, "shutdown" + Environment.NewLine);
                Assert.True(run.Ends());
                Assert.False(File.Exists(run.ShutdownFile));
                AssertUntouched(pending);
                Assert.InRange(run.Table("Archive/A/ArchiveControl.xml").SelectNodes("//Record").Count, 1, 299);
            }
        }

        /// <summary>
        /// srsd04 gives only the log, srsd05 only the debug XML file, and srsd06 both. The flag
        /// follows the command file as a second argument.
        /// </summary>
        [Theory]
        [InlineData("srsd04", true, false)]
        [InlineData("srsd05", false, true)]
        [InlineData("srsd06", true, true)]
        public void LoggingFollowsTheFlag(string Flag, bool Log, bool DebugFiles)
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                run.AddPending("P1", ArchivingRun.DocumentType, 1, "", "Bayside Bikes");
                run.Start("command.xml " + Flag);
                Assert.True(run.Ends());
                Assert.Equal(Log, File.Exists(Path.Combine(run.Temp, "SRS_Document_Archive.log")));
                Assert.Equal(DebugFiles, File.Exists(Path.Combine(run.Temp, "1_SRS_Document_Archive_COMQSR_AC_TXT.XML")));
            }
        }

        [Fact]
        public void TheWindowAndTheToDoMessageAreTranslated()
        {
            using (ArchivingRun run = new ArchivingRun())
            {
                // An invalid document type makes the record fail, so a To Do message is written
                // and its translated text can be checked.
                run.AddPending("P1", "AP Invoice", 1, "", "Bayside Bikes");
                Directory.CreateDirectory(Path.Combine(run.Data, "Translations"));
                // Each line is source text, '=', then the translated text. The keys are the window
                // title, the Stop button label and the To Do message.
                File.WriteAllLines(Path.Combine(run.Data, "Translations", "EN.txt"), new[] {
                    "BELMEVEL SRS Document Archiving=Archivage des documents SRS", StopButton + "=Arreter", ToDoMessage + "=Erreur d'archivage" });
                run.Start("command.xml");
                Assert.True(run.Shows("Archivage des documents SRS"));
                Assert.True(run.Shows("Arreter"));
                Assert.True(run.Shows("OK"));
                Assert.Equal("Erreur d'archivage", run.Table("ToDo.xml").SelectSingleNode("/ToDo/Message/Message").InnerText);
            }
        }
    }
}
