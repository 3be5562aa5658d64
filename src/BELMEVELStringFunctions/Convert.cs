using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace BELMEVELStringFunctions
{
    public class Convert
    {
        // Rewrites an XML file from its code page, EncodingName or the machine's ANSI (double-byte) code page
        // where that is empty, to UTF-8
        public void ConvertFile(string FileName, string EncodingName)
        {
            Encoding source = string.IsNullOrEmpty(EncodingName) ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage) : Encoding.GetEncoding(EncodingName);
            XmlDocument document = new XmlDocument();
            document.LoadXml(File.ReadAllText(FileName, source));
            using (StreamWriter writer = new StreamWriter(FileName, false, new UTF8Encoding(false)))
            {
                document.Save(writer);
            }
        }
    }
}
