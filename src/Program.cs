/*
 * A desktop tool that signs PDF files, registers each signature with a web portal, and installs or
 * removes itself for the current user. Main starts MainForm with the first command-line argument,
 * or null when there is none. SignAndRegisterPdf hashes and inspects the input and signs its raw
 * bytes as detached CMS, using either a certificate from the Windows store or a freshly generated
 * self-signed one. It then posts the signature metadata to the portal to obtain a verification
 * code and writes a .p7s file, a one-page manifest PDF and a signed copy with the manifest page
 * appended. Settings live in a machine-wide JSON file that LoadConfig reads and Install rewrites.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using QRCoder;

namespace LorbeVik
{
    /// <summary>
    /// Public fields are serialized by JavaScriptSerializer, so their names are the JSON keys in
    /// config.json. The initializers are the values used when the file is missing or unreadable.
    /// </summary>
    public class AppConfig {
        public string org_token = "YOUR_ORG_TOKEN";
        public string api_url = "https://pdf.portal.example/api.php";
        public string portal_url = "https://pdf.portal.example";
    }

    /// <summary>
    /// ToString returns Display, so list controls that show items through ToString display this
    /// text rather than the certificate's type name.
    /// </summary>
    public class CertItem {
        public X509Certificate2 Cert;
        public string Display;
        public override string ToString() 
        { 
            return Display; 
        }
    }

    public static class Program
    {
        /// <summary>
        /// Install writes registry keys under these names and Uninstall deletes keys by the same
        /// names. Renaming either would leave earlier entries that Uninstall no longer finds.
        /// </summary>
        private const string InstallKeyName = "LorbeVik";
        private const string ProgId = "LorbeVik.PDF";

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }

        /// <summary>
        /// The path sits under CommonApplicationData, so one config file is shared by every user on
        /// the machine.
        /// </summary>
        public static string ConfigPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorbeVik", "config.json"); }
        }

        /// <summary>
        /// Any read or parse error is swallowed and defaults are returned. A JSON literal null also
        /// yields defaults through the ?? fallback.
        /// </summary>
        public static AppConfig LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8)) ?? new AppConfig();
            }
            catch { }
            return new AppConfig();
        }

        /// <summary>
        /// The folder is created first. Unlike LoadConfig, errors here are not caught and reach the
        /// caller.
        /// </summary>
        public static void SaveConfig(AppConfig cfg)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(cfg), Encoding.UTF8);
        }

        /// <summary>
        /// The hash is computed by streaming the file, so large files are never fully loaded. The
        /// result is 64 lowercase hex characters.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return ToHex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// The "x2" format gives two lowercase digits per byte, for example 0x0A becomes "0a". The
        /// builder is presized to exactly twice the byte count.
        /// </summary>
        private static string ToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The status comes from plain text searches of the file. The page count comes from
        /// PdfSharp and stays 0 whenever opening fails.
        /// </summary>
        public static void InspectPdfBasics(string path, out string docStatus, out int pages)
        {
            pages = 0;
            // ISO-8859-1 maps each byte to exactly one char, so binary content never fails to
            // decode and string indexes equal byte offsets.
            string raw = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
            int head = raw.IndexOf("%PDF-", StringComparison.Ordinal);
            // The header must begin within the first 1024 bytes. Otherwise the method returns
            // early with pages still 0.
            if (head < 0 || head > 1024)
            {
                docStatus = "Arquivo não é um PDF";
                return;
            }
            // /ByteRange is tested before /Encrypt, so a file containing both is labelled as
            // signed. Both are substring tests over the whole file, so the token appearing
            // anywhere, even inside a stream, counts.
            if (raw.Contains("/ByteRange")) docStatus = "PDF com assinatura digital";
            else if (raw.Contains("/Encrypt")) docStatus = "PDF criptografado";
            else docStatus = "PDF válido";
            try
            {
                using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                    pages = doc.PageCount;
            }
            catch
            {
                // A failed open only downgrades the generic status. Signed or encrypted files keep
                // their label, with pages left at 0.
                if (docStatus == "PDF válido") docStatus = "PDF danificado ou ilegível";
            }
        }

        /// <summary>
        /// Returns the first CN value of a distinguished name. When the subject is null or empty,
        /// or contains no CN, the input is returned unchanged.
        /// </summary>
        public static string ExtractCn(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return subject;
            // CN must start the string or follow a comma, semicolon or plus sign, so "OU=XCN=a"
            // does not match. The value is either a quoted string with doubled inner quotes or the
            // run up to the next separator: "CN=Ana:123, O=X" gives "Ana:123".
            Match m = Regex.Match(subject, @"(?:^|[,;+]\s*)CN=(""(?:[^""]|"""")*""|[^,;+]*)", RegexOptions.IgnoreCase);
            if (!m.Success) return subject;
            string cn = m.Groups[1].Value.Trim();
            // A quoted value loses its outer quotes and doubled quotes collapse, so "\"A,
            // \"\"B\"\"\"" becomes A, "B".
            if (cn.Length >= 2 && cn[0] == '"' && cn[cn.Length - 1] == '"')
                cn = cn.Substring(1, cn.Length - 2).Replace("\"\"", "\"");
            return cn;
        }

        /// <summary>
        /// Reads the current user's personal store and keeps only certificates with a private key,
        /// which SignDetached needs. Expired certificates are not filtered out. The finally block
        /// closes the store even when opening or enumeration throws.
        /// </summary>
        public static List<CertItem> LoadWindowsCertificates()
        {
            List<CertItem> items = new List<CertItem>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 c in store.Certificates)
                {
                    if (!c.HasPrivateKey) continue;
                    items.Add(new CertItem { Cert = c, Display = ExtractCn(c.Subject) + " (válido até " + c.NotAfter.ToString("dd/MM/yyyy") + ")" });
                }
            }
            finally { store.Close(); }
            return items;
        }

        /// <summary>
        /// The portal call happens before any output is written, so a rejected registration leaves
        /// no files behind. Returns the verification code, the verification URL and the three
        /// output paths.
        /// </summary>
        public static Dictionary<string, string> SignAndRegisterPdf(string pdfPath, X509Certificate2 cert, string signerName, string signerTax, AppConfig cfg)
        {
            signerName = (signerName ?? "").Trim();
            signerTax = (signerTax ?? "").Trim();
            // A null certificate selects corporate mode, which requires a name and generates a
            // throwaway self-signed certificate with CN "name:tax", or just the name when tax is
            // empty.
            bool corporate = cert == null;
            if (corporate)
            {
                if (signerName.Length == 0) throw new InvalidOperationException("Informe o nome do signatário ou escolha um certificado ICP-Brasil.");
                cert = CreateLocalCorporateCertificate(signerTax.Length > 0 ? signerName + ":" + signerTax : signerName);
            }
            else
            {
                // For a store certificate, the CN is split at its first colon: "ANA
                // SILVA:12345678900" sets the name to "ANA SILVA" and the tax to "12345678900".
                // The caller's name is always replaced. The caller's tax is kept only when the CN
                // has nothing after a colon.
                string[] cn = ExtractCn(cert.Subject).Split(new[] { ':' }, 2);
                signerName = cn[0].Trim();
                if (cn.Length > 1 && cn[1].Trim().Length > 0) signerTax = cn[1].Trim();
            }

            // The file is read here and again by ComputeSha256, InspectPdfBasics and PdfReader, so
            // it must not change during the call.
            byte[] original = File.ReadAllBytes(pdfPath);
            string sha = ComputeSha256(pdfPath);
            string docStatus; int pages;
            InspectPdfBasics(pdfPath, out docStatus, out pages);
            // The .p7s covers the unmodified input bytes, not the signed PDF produced below.
            byte[] p7s = SignDetached(original, cert);
            DateTimeOffset signedAt = DateTimeOffset.Now;

            Dictionary<string, object> reg = new Dictionary<string, object>
            {
                { "action", "register_signature" }, { "org_token", cfg.org_token }, { "filename", Path.GetFileName(pdfPath) },
                { "sha256", sha }, { "signer_name", signerName }, { "signer_tax_id", signerTax },
                { "cert_subject", cert.Subject }, { "cert_issuer", cert.Issuer }, { "cert_serial", cert.SerialNumber },
                { "signature_type", corporate ? "corporativa_local" : "icp_brasil" }, { "signed_at", signedAt.ToString("yyyy-MM-dd'T'HH:mm:sszzz") }
            };
            string verifyCode = RegisterSignature(cfg.api_url, reg);
            // Trailing slashes on portal_url are trimmed, so "P/" with code "AB12" gives
            // "P/?verify=AB12". A null portal_url yields the relative "/?verify=AB12".
            string verifyUrl = (cfg.portal_url ?? "").TrimEnd('/') + "/?verify=" + verifyCode;

            string dir = Path.GetDirectoryName(Path.GetFullPath(pdfPath));
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            // The .p7s name appends to the full file name, as in doc.pdf.p7s. The two PDFs sit
            // beside the input with suffixes added to the base name.
            Dictionary<string, string> res = new Dictionary<string, string>
            {
                { "verify_code", verifyCode }, { "verify_url", verifyUrl },
                { "p7s_file", pdfPath + ".p7s" },
                { "manifest_pdf", Path.Combine(dir, baseName + "_manifesto.pdf") },
                { "signed_pdf", Path.Combine(dir, baseName + "_assinado.pdf") }
            };
            File.WriteAllBytes(res["p7s_file"], p7s);

            // Empty strings become blank rows in the manifest image.
            List<string> lines = new List<string>
            {
                "Documento: " + Path.GetFileName(pdfPath),
                "Páginas: " + pages,
                "SHA-256: " + sha,
                "",
                "Signatário: " + signerName,
                "CPF/CNPJ: " + (signerTax.Length > 0 ? signerTax : "-"),
                corporate ? "Tipo: Assinatura Corporativa Local (certificado autoassinado)" : "Tipo: Certificado Digital ICP-Brasil",
                "Titular: " + cert.Subject,
                "Emissor: " + cert.Issuer,
                "Série: " + cert.SerialNumber,
                "Validade: " + cert.NotBefore.ToString("dd/MM/yyyy") + " a " + cert.NotAfter.ToString("dd/MM/yyyy"),
                "Assinado em: " + signedAt.ToString("dd/MM/yyyy HH:mm:ss zzz"),
                "",
                "Código de verificação: " + verifyCode,
                "Verificação: " + verifyUrl
            };
            // The same PNG feeds both the standalone manifest and the page appended to the signed
            // copy.
            byte[] manifestPng = DrawManifestImage(lines, verifyUrl);
            using (PdfDocument manifest = new PdfDocument())
            {
                AddImagePage(manifest, manifestPng);
                manifest.Save(res["manifest_pdf"]);
            }
            // The manifest page is added before the signature handler is attached, so that page
            // lies inside the signed content. The signature is produced while Save writes the
            // file, through SignedCmsSigner.
            using (PdfDocument signedDoc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
            {
                AddImagePage(signedDoc, manifestPng);
                DigitalSignatureHandler.ForDocument(signedDoc, new SignedCmsSigner(cert), new DigitalSignatureOptions
                {
                    Reason = "Assinatura digital " + verifyCode,
                    Location = verifyUrl,
                    ContactInfo = signerName,
                    AppName = "LorbeVik Pro"
                });
                signedDoc.Save(res["signed_pdf"]);
            }
            return res;
        }

        /// <summary>
        /// Posts the body as UTF-8 JSON with a 30-second timeout. HTTP error responses that carry a
        /// body are still read and parsed, so portal error messages surface. Failures with no
        /// response propagate as WebException.
        /// </summary>
        private static string RegisterSignature(string apiUrl, Dictionary<string, object> body)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiUrl);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 30000;
            byte[] payload = Encoding.UTF8.GetBytes(ser.Serialize(body));
            using (Stream rs = req.GetRequestStream()) rs.Write(payload, 0, payload.Length);

            string text;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
            }

            Dictionary<string, object> answer = null;
            try { answer = ser.Deserialize<Dictionary<string, object>>(text); } catch { }
            if (answer == null) throw new InvalidOperationException("Resposta inválida do portal: " + text);
            // "ok" must be the boolean true: true.Equals rejects "true" as a string or 1. A
            // verify_code key is also required. The error text uses the portal's "error" field
            // when present, otherwise the raw response.
            if (!answer.ContainsKey("ok") || !true.Equals(answer["ok"]) || !answer.ContainsKey("verify_code"))
                throw new InvalidOperationException("Portal recusou o registro: " + (answer.ContainsKey("error") ? Convert.ToString(answer["error"]) : text));
            return Convert.ToString(answer["verify_code"]);
        }

        /// <summary>
        /// The second argument, true, makes the CMS detached, so the encoded result holds the
        /// signature but not the content. The signer is identified by issuer and serial, only the
        /// end certificate is embedded, and a local signing-time attribute is added. Passing false
        /// to ComputeSignature allows Windows to prompt the user for key access.
        /// </summary>
        private static byte[] SignDetached(byte[] content, X509Certificate2 cert)
        {
            SignedCms cms = new SignedCms(new ContentInfo(content), true);
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            cms.ComputeSignature(signer, false);
            return cms.Encode();
        }

        /// <summary>
        /// Adapts SignDetached to PdfSharp's IDigitalSigner, which first asks for the space to
        /// reserve and then for the signature over the bytes to sign.
        /// </summary>
        private class SignedCmsSigner : IDigitalSigner
        {
            private readonly X509Certificate2 cert;
            public SignedCmsSigner(X509Certificate2 cert) { this.cert = cert; }
            public string CertificateName { get { return ExtractCn(cert.Subject); } }

            public Task<int> GetSignatureSizeAsync()
            {
                // With detached content, the encoded size barely depends on input length. Signing
                // one byte and adding 64 bytes of slack gives the reserved size, at the cost of
                // one real signing operation.
                return Task.FromResult(SignDetached(new byte[1], cert).Length + 64);
            }

            /// <summary>
            /// Rewinds to position 0 and copies the whole stream into memory before signing, so the
            /// stream must be seekable.
            /// </summary>
            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                MemoryStream ms = new MemoryStream();
                byte[] buf = new byte[81920];
                int n;
                stream.Position = 0;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return Task.FromResult(SignDetached(ms.ToArray(), cert));
            }
        }

        /// <summary>
        /// Builds a self-signed RSA 2048 certificate with BouncyCastle, whose issuer equals its
        /// subject (CN plus a fixed O). It then round-trips the certificate through an in-memory
        /// PKCS#12 so X509Certificate2 loads it together with its private key.
        /// </summary>
        private static X509Certificate2 CreateLocalCorporateCertificate(string commonName)
        {
            Org.BouncyCastle.Security.SecureRandom random = new Org.BouncyCastle.Security.SecureRandom();
            Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator keyGen = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keyGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();

            Org.BouncyCastle.Asn1.X509.X509Name name = new Org.BouncyCastle.Asn1.X509.X509Name(
                new List<Org.BouncyCastle.Asn1.DerObjectIdentifier> { Org.BouncyCastle.Asn1.X509.X509Name.CN, Org.BouncyCastle.Asn1.X509.X509Name.O },
                new List<string> { commonName, "Assinatura Corporativa Local" });
            Org.BouncyCastle.X509.X509V3CertificateGenerator gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            // 63 random bits give 0 to 2^63-1. Adding one makes the serial 1 to 2^63: always
            // positive and never zero.
            gen.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(63, random).Add(Org.BouncyCastle.Math.BigInteger.One));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            // Backdating by five minutes keeps the certificate valid for a checker whose clock
            // runs slightly behind. It expires one year after creation.
            gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate bcCert = gen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WithRSA", keys.Private, random));

            Org.BouncyCastle.Pkcs.Pkcs12Store p12 = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
            p12.SetKeyEntry("local", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(keys.Private), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(bcCert) });
            // The random password only links the Save and load of the PKCS#12 within this call.
            string password = Guid.NewGuid().ToString("N");
            using (MemoryStream ms = new MemoryStream())
            {
                p12.Save(ms, password.ToCharArray(), random);
                return new X509Certificate2(ms.ToArray(), password, X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// Renders the manifest text, a header band and a QR code for verifyUrl onto a fixed-size
        /// white bitmap, and returns it as PNG bytes.
        /// </summary>
        private static byte[] DrawManifestImage(List<string> lines, string verifyUrl)
        {
            const int W = 1240, H = 1754;
            using (Bitmap bmp = new Bitmap(W, H))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font title = new Font("Segoe UI", 30f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font body = new Font("Segoe UI", 20f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                using (SolidBrush band = new SolidBrush(Color.FromArgb(11, 18, 34))) g.FillRectangle(band, 0, 0, W, 130);
                g.DrawString("MANIFESTO DE ASSINATURA DIGITAL", title, Brushes.White, 80, 45);
                float y = 180;
                foreach (string line in lines)
                {
                    RectangleF box = new RectangleF(80, y, W - 160, 200);
                    // Measuring with the box width accounts for word wrap. An empty line is
                    // measured as a space so it still advances y by one line height.
                    SizeF size = g.MeasureString(line.Length == 0 ? " " : line, body, (int)box.Width);
                    g.DrawString(line, body, Brushes.Black, box);
                    y += size.Height + 8;
                }

                QRCodeData qr = new QRCodeGenerator().CreateQrCode(verifyUrl, QRCodeGenerator.ECCLevel.M);
                int count = qr.ModuleMatrix.Count;
                // Module size is 420 divided by the QR side, but at least 4 pixels. For 33 modules
                // that gives 12 px (396 px wide). For 121 modules the 3 px result is raised to 4
                // (484 px). The code is centred horizontally 40 px below the text.
                int module = Math.Max(4, 420 / count);
                int left = (W - module * count) / 2, top = (int)y + 40;
                for (int r = 0; r < count; r++)
                    for (int c = 0; c < count; c++)
                        if (qr.ModuleMatrix[r][c]) g.FillRectangle(Brushes.Black, left + c * module, top + r * module, module, module);
                g.DrawString("Leia o QR Code para verificar a autenticidade deste documento.", body, Brushes.DimGray, 80, top + module * count + 20);

                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Appends an A4 page and stretches the image to the page's full width and height in
        /// points.
        /// </summary>
        private static void AddImagePage(PdfDocument doc, byte[] png)
        {
            PdfPage page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            using (XImage img = XImage.FromStream(new MemoryStream(png)))
                gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
        }

        /// <summary>
        /// The full path is resolved under Program Files. Install copies files here and Uninstall
        /// deletes the folder recursively.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Brilator", "PDF")); }
        }

        public static void Install(string token, string apiUrl, bool silent)
        {
            AppConfig cfg = LoadConfig();
            cfg.org_token = (token ?? "").Trim();
            cfg.api_url = (apiUrl ?? "").Trim();
            try { Uri u = new Uri(cfg.api_url); cfg.portal_url = u.Scheme + "://" + u.Authority; } catch { }
            SaveConfig(cfg);

            string source = AppDomain.CurrentDomain.BaseDirectory;
            string target = InstallDir;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // BaseDirectory ends with a separator, so stripping its length leaves the relative
                // path. TrimStart covers a base without a trailing separator. Existing files are
                // overwritten.
                string dest = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
            }

            // Quoting both the executable and %1 passes a path containing spaces as a single
            // argument, which Main receives as args[0].
            string command = "\"" + Path.Combine(target, "LorbeVik.exe") + "\" \"%1\"";
            // Adds a right-click verb for every .pdf file, whatever the default handler is.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\SystemFileAssociations\.pdf\shell\" + InstallKeyName))
            {
                k.SetValue("", "Abrir / Assinar com LorbeVik Pro");
                using (RegistryKey c = k.CreateSubKey("command")) c.SetValue("", command);
            }
            // The ProgId's open command is only offered through the OpenWithProgids entry below.
            // The default .pdf handler is left unchanged.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                k.SetValue("", "Documento PDF (LorbeVik Pro)");
                using (RegistryKey c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", command);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                k.SetValue(ProgId, "");

            if (!silent) MessageBox.Show("LorbeVik Pro instalado em " + target + "\nMenu do botão direito e associação .pdf registrados.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Uninstall(bool silent)
        {
            // The false arguments make deletion of missing keys or values a no-op, so Uninstall
            // can run repeatedly. The config file in CommonApplicationData is left in place.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\" + InstallKeyName, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                if (k != null) k.DeleteValue(ProgId, false);
            if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);

            if (!silent) MessageBox.Show("LorbeVik Pro removido do sistema.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
