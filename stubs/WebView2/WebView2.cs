// Stand-in for the Microsoft.Web.WebView2 control, built where the Edge WebView2 runtime can't run
// (the real control dies under Mono at its first paint). It is no browser: it plays the web studio's
// side of the desktop bridge at its plainest (studio_ready, doc_meta, pdf_bytes), writes every script
// it is given to standard output and paints the address, the document it holds and the last script.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            ForeColor = Color.FromArgb(148, 163, 184);
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// The environment argument is ignored and the task is already complete in this stub,
        /// unlike WebView2, which starts its browser process from that environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = "Estúdio (substituto do WebView2)\n\n";
            if (CoreWebView2 != null)
                text += "Endereço: " + CoreWebView2.Source + "\nDocumento: " + CoreWebView2.DocumentDescription + "\nÚltimo script: " + CoreWebView2.LastScript;
            TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(16, 16, Width - 32, Height - 32), ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored in this stub, whereas WebView2 uses them to find the runtime
        /// and the user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control host;
        private byte[] document;
        private string documentName;

        internal CoreWebView2(Control host) { this.host = host; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        internal string LastScript { get; private set; }
        internal string DocumentDescription
        {
            get { return document == null ? "(nenhum)" : documentName + " (" + document.Length + " bytes)"; }
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void Navigate(string uri)
        {
            Source = uri;
            host.Invalidate();
            Post(new Dictionary<string, object> { { "type", "studio_ready" } });
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("[estúdio] " + javaScript);
            LastScript = javaScript.Length > 400 ? javaScript.Substring(0, 400) + "…" : javaScript;
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            Match open = Regex.Match(javaScript, @"desktopOpenPdfBase64\((""(?:[^""\\]|\\.)*"")\s*,\s*(""(?:[^""\\]|\\.)*"")\)");
            if (open.Success)
            {
                document = Convert.FromBase64String(ser.Deserialize<string>(open.Groups[1].Value));
                documentName = ser.Deserialize<string>(open.Groups[2].Value);
                int pages = 0;
                try { using (PdfDocument doc = PdfReader.Open(new MemoryStream(document), PdfDocumentOpenMode.Import)) pages = doc.PageCount; } catch { }
                string sha;
                using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(document)).Replace("-", "").ToLowerInvariant();
                Post(new Dictionary<string, object> { { "type", "doc_meta" }, { "filename", documentName }, { "bytes", document.Length }, { "pages", pages }, { "sha256", sha } });
            }

            Match send = Regex.Match(javaScript, @"desktopSendPdfToHost\('(\w+)'\)");
            if (send.Success && document != null)
                Post(new Dictionary<string, object> { { "type", "pdf_bytes" }, { "mode", send.Groups[1].Value }, { "filename", documentName }, { "base64", Convert.ToBase64String(document) } });

            host.Invalidate();
            // This stub always yields the string "null", whereas WebView2 yields the script's
            // result as JSON.
            return Task.FromResult("null");
        }

        private void Post(Dictionary<string, object> message)
        {
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(message);
            string source = Source;
            host.BeginInvoke((Action)delegate
            {
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
                if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(source, json));
            });
        }
    }
}
