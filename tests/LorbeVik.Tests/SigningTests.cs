using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace LorbeVik.Tests
{
    public class SigningTests : IClassFixture<PortalFixture>
    {
        private readonly PortalFixture portal;
        public SigningTests(PortalFixture portal) { this.portal = portal; }

        private AppConfig Config(string token)
        {
            return new AppConfig { org_token = token, api_url = portal.ApiUrl, portal_url = portal.PortalUrl };
        }

        private static int Pages(string path)
        {
            using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return doc.PageCount;
        }

        /// <summary>Checks the CMS signature embedded in a PDF over the bytes its /ByteRange names; gives the signer.</summary>
        private static X509Certificate2 EmbeddedSigner(string path)
        {
            byte[] pdf = File.ReadAllBytes(path);
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // /ByteRange [a b c d] names two signed spans, a to a+b and c to c+d, which leave out
            // the hex /Contents string between them.
            Match range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            Assert.True(range.Success, "no /ByteRange");
            int a = int.Parse(range.Groups[1].Value), b = int.Parse(range.Groups[2].Value), c = int.Parse(range.Groups[3].Value), d = int.Parse(range.Groups[4].Value);
            // The second span must end at the end of the file, so nothing follows the signed
            // bytes.
            Assert.Equal(pdf.Length, c + d);
            byte[] signedBytes = new byte[b + d];
            Array.Copy(pdf, a, signedBytes, 0, b);
            Array.Copy(pdf, c, signedBytes, b, d);
            // The hex digits lie between the spans without the < and > delimiters. With a=0,
            // b=100, c=8200 they are 8098 digits starting at offset 101.
            string hex = text.Substring(a + b + 1, c - a - b - 2);
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);

            // With detached content, the signature is checked over signedBytes;
            // CheckSignature(true) verifies the signature without building the certificate chain.
            SignedCms cms = new SignedCms(new ContentInfo(signedBytes), true);
            cms.Decode(TrimDer(der));
            cms.CheckSignature(true);
            return cms.SignerInfos[0].Certificate;
        }

        /// <summary>
        /// The /Contents hex runs past the DER object, so its length is read from the DER header:
        /// one byte in short form, else 0x80|n followed by n length bytes. For 30 82 1A 2B, head is
        /// 4 and len is 0x1A2B = 6699, giving 6703 bytes.
        /// </summary>
        private static byte[] TrimDer(byte[] padded)
        {
            int len = padded[1] & 0x7f, head = 2;
            if ((padded[1] & 0x80) != 0) { int n = len; len = 0; for (int i = 0; i < n; i++) len = (len << 8) | padded[2 + i]; head += n; }
            byte[] der = new byte[head + len];
            Array.Copy(padded, der, der.Length);
            return der;
        }

        private static X509Certificate2 CheckP7s(string pdf, string p7s)
        {
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(pdf)), true);
            cms.Decode(File.ReadAllBytes(p7s));
            cms.CheckSignature(true);
            return cms.SignerInfos[0].Certificate;
        }

        [Fact]
        public void LocalCorporateSignatureWritesTheThreeFilesAndRegisters()
        {
            string pdf = TestSupport.MakePdf(TestSupport.NewTempDir(), "contrato.pdf", 2);
            var res = Program.SignAndRegisterPdf(pdf, null, "Maria Souza", "12345678900", Config("org-1"));

            Assert.Matches(@"^GT-PDF-\d{4}-[A-Z0-9]{6}$", res["verify_code"]);
            Assert.Equal(portal.PortalUrl + "/?verify=" + res["verify_code"], res["verify_url"]);
            Assert.Equal(pdf + ".p7s", res["p7s_file"]);
            // Without a certificate the signer's CN is the name, a colon and the second argument;
            // the signed PDF gains one page (2 to 3) and the manifest has one page.
            Assert.Equal("Maria Souza:12345678900", Program.ExtractCn(CheckP7s(pdf, res["p7s_file"]).Subject));
            Assert.Equal(3, Pages(res["signed_pdf"]));
            Assert.Equal("Maria Souza:12345678900", Program.ExtractCn(EmbeddedSigner(res["signed_pdf"]).Subject));
            Assert.Equal(1, Pages(res["manifest_pdf"]));

            string page = portal.VerifyPage(res["verify_code"]);
            Assert.Contains(Program.ComputeSha256(pdf), page);
            Assert.Contains("corporativa_local", page);
        }

        [Fact]
        public void PfxSignatureTakesTheSignerFromTheCertificate()
        {
            string dir = TestSupport.NewTempDir();
            X509Certificate2 cert = new X509Certificate2(TestSupport.MakePfx(dir, "JOAO A1:98765432100", "pw"), "pw", X509KeyStorageFlags.Exportable);
            string pdf = TestSupport.MakePdf(dir, "a1.pdf", 1);
            // The name passed here is ignored; the signer must come from the certificate's
            // subject.
            var res = Program.SignAndRegisterPdf(pdf, cert, "ignorado", "", Config("org-1"));

            Assert.Equal(cert.Thumbprint, CheckP7s(pdf, res["p7s_file"]).Thumbprint);
            Assert.Equal(cert.Thumbprint, EmbeddedSigner(res["signed_pdf"]).Thumbprint);
            // The verify page is looked up here by the original file's SHA-256 instead of the
            // verify code.
            string page = portal.VerifyPage(Program.ComputeSha256(pdf));
            Assert.Contains("JOAO A1", page);
            Assert.Contains("98765432100", page);
            Assert.Contains("icp_brasil", page);
        }

        [Fact]
        public void MissingSignerOrRefusedRegistrationWritesNothing()
        {
            string dir = TestSupport.NewTempDir();
            string pdf = TestSupport.MakePdf(dir, "doc.pdf", 1);

            Exception noName = Assert.ThrowsAny<Exception>(() => Program.SignAndRegisterPdf(pdf, null, "  ", "", Config("org-1")));
            Assert.Contains("nome do signatário", noName.Message);

            // An empty organisation token must be refused with a message naming it, and afterwards
            // only the source PDF may be in the folder.
            Exception refused = Assert.ThrowsAny<Exception>(() => Program.SignAndRegisterPdf(pdf, null, "Ana", "", Config("")));
            Assert.Contains("Token da organização", refused.Message);
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
