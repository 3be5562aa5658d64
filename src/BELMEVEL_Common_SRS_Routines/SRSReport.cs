using System.Data;
using CrystalDecisions.CrystalReports.Engine;

namespace BELMEVEL_Common_SRS_Routines
{
    public static class SRSReport
    {
        // Reads the schema (where ReadSchema is set) and then the XML data into a data set, ReportData or a new
        // one where it is null, and sets that data set as the report's data source
        public static void SetDataSource(ref ReportDocument Report, string SchemaFileName, string XmlFileName, DataSet ReportData, bool ReadSchema)
        {
            DataSet data = ReportData ?? new DataSet();
            if (ReadSchema)
            {
                data.ReadXmlSchema(SchemaFileName);
            }
            data.ReadXml(XmlFileName);
            Report.SetDataSource(data);
        }
    }
}
