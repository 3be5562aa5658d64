/*
 * Calls the program's own classes directly, without starting it, to check three rules the jobs
 * depend on. These are PDF encryption by level, conversion of a double-byte file to UTF-8, and how
 * the XML readers treat required nodes. PdfEncrypt is set through static members before each
 * EncryptPDFDocument call. The conversion test runs under a ja-JP thread culture and restores the
 * old one afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using BELMEVEL_Common_SRS_Routines;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BraviVel.Tests
{
    // The rules that the jobs rest on, through the program's own classes
    public class RuleTests
    {
        /// <summary>
        /// Level 0 leaves the file byte for byte as saved. Level 1 writes a 40-bit key and level 2
        /// a 128-bit key, both with /V 2, and either password opens the result.
        /// </summary>
        [Theory]
        [InlineData(0, null)]
        [InlineData(1, "/Length 40/V 2")]
        [InlineData(2, "/Length 128/V 2")]
        public void APdfIsEncryptedByItsLevel(int Level, string KeyLength)
        {
            string file = Path.GetTempFileName();
            PdfDocument document = new PdfDocument();
            document.AddPage();
            document.Save(file);
            byte[] plain = File.ReadAllBytes(file);
            // These settings are static, so they stay set for any later caller in the same
            // process.
            PdfEncrypt.EncryptLevel = Level;
            PdfEncrypt.MasterPassword = "Master";
            PdfEncrypt.UserPassword = "User";
            PdfEncrypt.EncryptPDFDocument(file);
            if (KeyLength == null)
            {
                Assert.Equal(plain, File.ReadAllBytes(file));
            }
            else
            {
                Assert.Contains(KeyLength, Encoding.ASCII.GetString(File.ReadAllBytes(file)));
                Assert.ThrowsAny<Exception>(() => PdfReader.Open(file, PdfDocumentOpenMode.Import));
                Assert.Equal(1, PdfReader.Open(file, "User", PdfDocumentOpenMode.Import).PageCount);
                Assert.Equal(1, PdfReader.Open(file, "Master", PdfDocumentOpenMode.Import).PageCount);
            }
            File.Delete(file);
        }

        [Fact]
        public void ADoubleByteFileComesOutAsTheSameTextInUtf8()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string file = Path.GetTempFileName();
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
                File.WriteAllBytes(file, Encoding.GetEncoding(932).GetBytes("<?xml version='1.0' encoding='Windows-1252'?><Name>日本東京</Name>"));
                // The file is rewritten in place; the second argument is passed empty.
                new BELMEVELStringFunctions.Convert().ConvertFile(file, string.Empty);
                // A throwing UTF8Encoding makes any byte left in the double-byte encoding fail the
                // read instead of becoming a replacement character.
                string text = File.ReadAllText(file, new UTF8Encoding(false, true));
                Assert.Contains("encoding=\"utf-8\"", text);
                Assert.Contains("<Name>日本東京</Name>", text);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(file);
            }
        }

        [Fact]
        public void TheXmlReadersFailOnAMissingRequiredNode()
        {
            XmlDocument command = new XmlDocument();
            command.LoadXml("<DocumentArchiving><TimeOut Required='true'/></DocumentArchiving>");
            // A missing node or attribute marked required throws InvalidProgramException, both
            // when the path finds nothing and when the node passed is null. When not required,
            // GetXMLNode gives null and GetXMLAttrValue gives the default. The result takes the
            // default's type, so Required='true' comes back as the bool true.
            Assert.Throws<InvalidProgramException>(() => Helper.GetXMLNode(command, "//DocumentArchiving/Credentials", "Credentials", true));
            Assert.Throws<InvalidProgramException>(() => Helper.GetXMLNodeValue(command.SelectSingleNode("//Parent"), "Parent", true, string.Empty));
            Assert.Throws<InvalidProgramException>(() => Helper.GetXMLAttrValue(command.SelectSingleNode("//Company"), "LanguageCode", true, "EN"));
            Assert.Null(Helper.GetXMLNode(command, "//DocumentArchiving/UniqueId", "UniqueId", false));
            Assert.Equal("EN", Helper.GetXMLAttrValue(command.SelectSingleNode("//Company"), "LanguageCode", false, "EN"));
            Assert.True(Helper.GetXMLAttrValue(command.SelectSingleNode("//TimeOut"), "Required", true, false));
        }
    }
}
