/*
 * Shared test helpers: fresh temp folders, blank PDFs with a set page count, external commands
 * that must exit with 0, and self-signed certificates made with OpenSSL. PortalFixture gives each
 * fixture its own registration file, waits until the PHP server accepts connections, and kills the
 * server on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PdfSharp.Pdf;
using Xunit;

// The tests share the settings file, the certificate store and the registry: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorbeVik.Tests
{
    internal static class TestSupport
    {
        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lorbevik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string MakePdf(string dir, string name, int pages)
        {
            string path = Path.Combine(dir, name);
            using (PdfDocument doc = new PdfDocument())
            {
                for (int i = 0; i < pages; i++) doc.AddPage();
                doc.Save(path);
            }
            return path;
        }

        public static string Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Standard output and error are joined so a failed assertion shows everything the
                // command printed.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
                return output;
            }
        }

        /// <summary>An A1 certificate as OpenSSL writes it (legacy PKCS#12, which Mono reads): the .pfx and its DER .cer.</summary>
        public static string MakePfx(string dir, string cn, string password)
        {
            string key = Path.Combine(dir, "key.pem"), pem = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "a1.pfx");
            // Self-signed RSA-2048 certificate valid for 30 days, with subject C=BR, O=ICP-Brasil
            // and the given CN, and an unencrypted key (-nodes).
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/C=BR/O=ICP-Brasil/CN=" + cn + "\" -keyout " + key + " -out " + pem);
            Run("openssl", "pkcs12 -export -legacy -in " + pem + " -inkey " + key + " -out " + pfx + " -passout pass:" + password);
            // The DER copy is written as a1.cer next to the .pfx; ProgramTests passes that path to
            // certmgr -add.
            Run("openssl", "x509 -in " + pem + " -outform DER -out " + Path.Combine(dir, "a1.cer"));
            return pfx;
        }
    }

    /// <summary>The portal stand-in (stubs/portal) under PHP's built-in server on a free loopback port.</summary>
    public sealed class PortalFixture : IDisposable
    {
        private readonly Process server;
        public readonly string ApiUrl, PortalUrl, StorePath;

        public PortalFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "portal"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Binding to port 0 lets the system pick a free port, which is released again before
            // PHP binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            StorePath = Path.Combine(TestSupport.NewTempDir(), "registrations.json");
            ProcessStartInfo psi = new ProcessStartInfo("php", "-S 127.0.0.1:" + port + " -t " + Path.Combine(root, "stubs", "portal"))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Each fixture hands PHP its own registrations.json path through this variable.
            psi.EnvironmentVariables["LORBEVIK_PORTAL_STORE"] = StorePath;
            server = Process.Start(psi);
            // Output is read and discarded in the background so the server never stalls on a full
            // pipe.
            server.OutputDataReceived += delegate { };
            server.ErrorDataReceived += delegate { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            PortalUrl = "http://127.0.0.1:" + port;
            ApiUrl = PortalUrl + "/api.php";
            // Tries up to 100 connections, 100 ms apart, about 10 seconds in all.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("portal stand-in did not start");
        }

        public string VerifyPage(string key)
        {
            using (WebClient wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                return wc.DownloadString(PortalUrl + "/?verify=" + key);
        }

        public void Dispose()
        {
            // Kill may throw if the server has already exited; that is ignored.
            try { server.Kill(); } catch { }
            server.Dispose();
        }
    }
}
