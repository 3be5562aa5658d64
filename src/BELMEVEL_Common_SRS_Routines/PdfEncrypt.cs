/*
 * Encrypts a PDF file in place with PdfSharp, using password and level settings held in static
 * fields. Those fields are shared by every caller in the process and must be set before
 * EncryptPDFDocument runs.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace BELMEVEL_Common_SRS_Routines
{
    public static class PdfEncrypt
    {
        // 0 leaves the PDF as it is, 1 encrypts it with a 40-bit key, 2 with a 128-bit key
        public static int EncryptLevel = 0;
        public static string MasterPassword = string.Empty;
        public static string UserPassword = string.Empty;

        public static void EncryptPDFDocument(string FileName)
        {
            if (EncryptLevel == 0)
            {
                return;
            }
            PdfDocument document = PdfReader.Open(FileName, PdfDocumentOpenMode.Modify);
            document.SecuritySettings.OwnerPassword = MasterPassword;
            document.SecuritySettings.UserPassword = UserPassword;
            // Any nonzero level other than 1 gives 128 bits, so 2 and, for example, 5 both choose
            // V2With128Bits.
            document.SecurityHandler.SetEncryption(EncryptLevel == 1 ? PdfDefaultEncryption.V2With40Bits : PdfDefaultEncryption.V2With128Bits);
            document.Save(FileName);
        }
    }
}
