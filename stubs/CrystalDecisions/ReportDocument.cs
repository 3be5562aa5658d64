// Stand-in for the Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine 12.0.2000.0 and
// CrystalDecisions.Shared), a report renderer that can't be had here. It holds only what the program calls:
// it loads a template file, takes a data set, and exports a CrystalReport file that holds the template's name
// and the data set, or a PDF whose text lists the data set's rows. Nothing more of a template's layout is
// rendered.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using CrystalDecisions.Shared;
using PdfSharp.Pdf;

namespace CrystalDecisions.Shared
{
    public enum OpenReportMethod { OpenReportByDefault }

    public enum ExportFormatType { CrystalReport, PortableDocFormat }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private const int LinesPerPage = 60;
        private string TemplateName;
        private DataSet Data = new DataSet();

        public void Load(string filename, OpenReportMethod openMethod)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Load report failed.", filename);
            }
            TemplateName = Path.GetFileName(filename);
        }

        public void SetDataSource(DataSet dataSet)
        {
            Data = dataSet;
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            if (formatType == ExportFormatType.CrystalReport)
            {
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    writer.WriteLine("Crystal report template: " + TemplateName);
                    Data.WriteXml(writer, XmlWriteMode.IgnoreSchema);
                }
                return;
            }

            List<string> lines = new List<string>();
            foreach (DataTable table in Data.Tables)
            {
                lines.Add(table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    List<string> fields = new List<string>();
                    foreach (DataColumn column in table.Columns)
                    {
                        fields.Add(column.ColumnName + ": " + row[column]);
                    }
                    lines.Add("    " + string.Join(", ", fields));
                }
            }

            // One page a LinesPerPage lines, in the standard Helvetica font, which needs no font file
            PdfDocument document = new PdfDocument();
            PdfDictionary font = new PdfDictionary(document);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            document.Internals.AddObject(font);
            for (int first = 0; first == 0 || first < lines.Count; first += LinesPerPage)
            {
                PdfPage page = document.AddPage();
                PdfDictionary fonts = new PdfDictionary(document);
                fonts.Elements.SetReference("/F1", font);
                page.Resources.Elements["/Font"] = fonts;
                StringBuilder content = new StringBuilder("BT /F1 9 Tf 12 TL 40 800 Td");
                for (int i = first; i < Math.Min(first + LinesPerPage, lines.Count); i++)
                {
                    content.Append(" (" + lines[i].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
                }
                page.Contents.AppendContent().CreateStream(Encoding.GetEncoding(1252).GetBytes(content.Append(" ET").ToString()));
            }
            document.Save(fileName);
        }

        public void Close()
        {
            TemplateName = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
