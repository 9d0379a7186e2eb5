/*
 * Unit checks for Program's helpers: settings load and save, PDF hashing and inspection, CN
 * extraction from certificate subjects and listing of store certificates. Tests that change the
 * shared settings file or certificate store undo the change in finally blocks, so the next test
 * starts from the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace LorbeVik.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SettingsRoundTripAndDefaultsWithoutAFile()
        {
            string saved = File.Exists(Program.ConfigPath) ? File.ReadAllText(Program.ConfigPath) : null;
            try
            {
                if (File.Exists(Program.ConfigPath)) File.Delete(Program.ConfigPath);
                // With no settings file, LoadConfig must fall back to a default AppConfig,
                // compared here on api_url.
                Assert.Equal(new AppConfig().api_url, Program.LoadConfig().api_url);

                Program.SaveConfig(new AppConfig { org_token = "tok-123", api_url = "http://127.0.0.1:1/api.php", portal_url = "http://127.0.0.1:1" });
                AppConfig back = Program.LoadConfig();
                Assert.Equal("tok-123", back.org_token);
                Assert.Equal("http://127.0.0.1:1/api.php", back.api_url);
                Assert.Equal("http://127.0.0.1:1", back.portal_url);

                // A malformed file must also give defaults instead of throwing.
                File.WriteAllText(Program.ConfigPath, "{ not json");
                Assert.Equal(new AppConfig().org_token, Program.LoadConfig().org_token);
            }
            finally
            {
                if (saved != null) File.WriteAllText(Program.ConfigPath, saved);
                else File.Delete(Program.ConfigPath);
            }
        }

        [Fact]
        public void PdfHashPagesAndStatus()
        {
            string dir = TestSupport.NewTempDir();
            string plain = TestSupport.MakePdf(dir, "tres.pdf", 3);
            string status; int pages;

            // The expected hash is lowercase hex of SHA-256 over the whole file with
            // BitConverter's dashes removed; bytes AB 01 become "AB-01", then "ab01".
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(plain))).Replace("-", "").ToLowerInvariant(), Program.ComputeSha256(plain));
            Program.InspectPdfBasics(plain, out status, out pages);
            Assert.Equal(3, pages);
            Assert.Equal("PDF válido", status);

            // Page objects packed in a compressed object stream: a search of the raw text finds none.
            Program.InspectPdfBasics(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "objstm.pdf"), out status, out pages);
            Assert.Equal(3, pages);

            // A file named .pdf with no PDF content must give zero pages and a status saying it is
            // not one.
            string notPdf = Path.Combine(dir, "texto.pdf");
            File.WriteAllText(notPdf, "apenas texto");
            Program.InspectPdfBasics(notPdf, out status, out pages);
            Assert.Equal(0, pages);
            Assert.Contains("não é", status);
        }

        /// <summary>
        /// Cases: CN first, CN last, a quoted CN whose comma must not split it, and no CN at all,
        /// where the whole subject comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData("CN=FULANO DE TAL:12345678900, OU=AC X, O=ICP-Brasil, C=BR", "FULANO DE TAL:12345678900")]
        [InlineData("C=BR, O=ICP-Brasil, OU=AC X, CN=FULANO DE TAL:12345678900", "FULANO DE TAL:12345678900")]
        [InlineData("CN=\"SILVA, JOSE:123\", O=ICP-Brasil", "SILVA, JOSE:123")]
        [InlineData("OU=Sem Nome, O=Empresa", "OU=Sem Nome, O=Empresa")]
        public void ExtractCnFromSubject(string subject, string cn)
        {
            Assert.Equal(cn, Program.ExtractCn(subject));
        }

        [Fact]
        public void StoreCertificateWithItsKeyIsListed()
        {
            string dir = TestSupport.NewTempDir();
            string pfx = TestSupport.MakePfx(dir, "LISTA TESTE:11122233344", "senha1");
            // certmgr adds the public certificate to the user's My store, then imports the private
            // key from the .pfx so the listed entry has its key.
            TestSupport.Run("certmgr", "-add -c My " + Path.Combine(dir, "a1.cer"));
            TestSupport.Run("certmgr", "-importKey -c -p senha1 My " + pfx);
            X509Certificate2 added = new X509Certificate2(pfx, "senha1");
            try
            {
                // Single fails unless the certificate is listed exactly once; its display text
                // must begin with the CN.
                CertItem item = Program.LoadWindowsCertificates().Single(c => c.Cert.Thumbprint == added.Thumbprint);
                Assert.True(item.Cert.HasPrivateKey);
                Assert.StartsWith("LISTA TESTE:11122233344", item.Display);
            }
            finally
            {
                // Removes the test certificate so later runs don't find a second copy.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(added);
                store.Close();
            }
        }
    }
}
