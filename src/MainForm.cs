/*
 * Builds a borderless desktop window that hosts a web-based PDF editor in a WebView2 control, next
 * to a collapsible side panel for certificates, signing, configuration and an audit log. Menus,
 * the quick toolbar and the title-bar buttons mostly drive the page by running script through
 * ExecStudio. The page talks back with JSON web messages, which OnStudioWebMessage dispatches by
 * type. A PDF opened before the page reports studio_ready is parked in pendingLocalPdfPath and
 * injected as base64 once that message arrives. Saving and signing are round trips: the host asks
 * the page for its edited bytes, the page answers with a pdf_bytes message, and the host writes
 * them to disk and, for signing, calls ExecuteLocalIcpSignature.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LorbeVik
{
    /// <summary>
    /// Main window. All UI is built in code in the constructor, and the fields keep the controls
    /// that later handlers restyle or update.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// ReleaseCapture and SendMessage together let a press on the custom title bar start a
        /// native window drag, because the form has no system caption to grab.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Side-panel inputs. txtToken and txtApi are read live by LoadStudioUrl, signing and the
        /// install actions, so their current text overrides the saved configuration wherever those
        /// methods use it.
        /// </summary>
        private TextBox txtToken, txtApi, txtPdfPath, txtPfxPath, txtPfxPass, txtFallbackName, txtFallbackTax, txtLog;
        private ComboBox cmbCerts;
        /// <summary>
        /// lblDocMeta and lblSha are written both by LoadPdfFile from the file on disk and by
        /// doc_meta messages from the page, so whichever runs last decides what is shown.
        /// </summary>
        private Label lblSha, lblDocMeta, lblSysStatus;

        private SplitContainer mainSplit;
        private WebView2 wvStudio;
        private StatusStrip statusStrip;
        /// <summary>
        /// The document label springs to fill the strip's free width, and the engine label reports
        /// WebView2 start-up success or failure.
        /// </summary>
        private ToolStripStatusLabel statusDocLbl, statusEngineLbl, statusSysLbl;
        /// <summary>
        /// menuToggleRightPane and btnQuickToggleIcp mirror the side panel's visibility.
        /// ToggleRightPane keeps both checked states in step with the split container.
        /// </summary>
        private ToolStripMenuItem menuToggleRightPane;
        private ToolStripButton btnQuickToggleIcp;

        private MenuStrip menuStrip;

        private Panel titleBar;
        private Panel titleLeftPanel;
        private Panel titleRightPanel;
        private Panel rightScroll;
        private PictureBox picBrandLogo;
        private Label lblBrandTitle;
        private Label lblBrandSub;
        private Label lblHeaderDoc, lblEnginePill, lblTitleDiv;
        private Button btnHdrIcp, btnHdrExport, btnHdrTheme;
        private Button btnWinMin, btnWinMax, btnWinClose;
        /// <summary>
        /// Tracks the desktop theme. theme_changed messages compare against it to skip redundant
        /// re-theming, and studio_ready pushes it to a freshly loaded page.
        /// </summary>
        private bool isDarkTheme = true;
        /// <summary>
        /// Certificate loaded from a .pfx file. When set, it takes precedence over the combo-box
        /// selection in ExecuteLocalIcpSignature.
        /// </summary>
        private X509Certificate2 customPfxCert;
        /// <summary>
        /// A file path waiting to be injected once the page reports studio_ready. It is cleared
        /// right before injection so each pending file is sent once.
        /// </summary>
        private string pendingLocalPdfPath = "";
        /// <summary>
        /// The file that Save writes back to and that signing uses. It is updated on open, on Save
        /// As, and when signing writes edited bytes.
        /// </summary>
        private string activeLocalPdfPath = "";
        /// <summary>
        /// Scheme and authority of the loaded page, used to reject web messages from any other
        /// origin. It stays empty until LoadStudioUrl parses a valid base URL, and while it is
        /// empty every message is ignored.
        /// </summary>
        private string studioOrigin = "";
        /// <summary>
        /// Set only by the studio_ready message and reset on each navigation, so save and sign wait
        /// for a fully loaded page rather than one still navigating.
        /// </summary>
        private bool studioReady;

        /// <summary>
        /// Builds every control, wires the events and records an initial PDF. The WebView2 runtime
        /// is started only in the Load handler, after layout has given the split container its real
        /// width.
        /// </summary>
        public MainForm(string initialPdf)
        {
            Text = "LorbeVik Pro — Editor Corporativo & Assinador Digital ICP-Brasil";
            // With no native border, moving is handled by dragHandler and resizing by the
            // hit-testing in WndProc.
            FormBorderStyle = FormBorderStyle.None;
            // WM_NCHITTEST reaches the form only where no child control covers it. The one-pixel
            // padding leaves such a strip along every edge, so the resize test in WndProc can fire
            // there.
            Padding = new Padding(1);
            Size = new Size(1340, 860);
            MinimumSize = new Size(1024, 680);
            // MaximizedBounds is set to the screen's working area so maximizing a borderless form
            // leaves the taskbar visible. ToggleMaximizeWindow recomputes it in case the window
            // has moved to another monitor.
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(6, 18, 37);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5f);
            AllowDrop = true;

            // Prefers the embedded icon resource and falls back to the executable's associated
            // icon. Any failure leaves the default form icon in place.
            try
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand_logo.ico"))
                {
                    if (st != null) Icon = new Icon(st);
                    else Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
                }
            }
            catch { }

            // A command-line path is kept only if the file exists. It becomes both the active
            // document and the file to inject when the page becomes ready.
            if (!string.IsNullOrEmpty(initialPdf) && File.Exists(initialPdf))
            {
                pendingLocalPdfPath = initialPdf;
                activeLocalPdfPath = initialPdf;
            }

            // Accepts file drops by showing the copy effect. Other data formats get no effect and
            // cannot be dropped.
            DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += delegate(object s, DragEventArgs e) {
                string[] f = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is considered, and only if its name ends in .pdf
                // (any case). Other drops are silently ignored.
                if (f != null && f.Length > 0 && f[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) LoadPdfFile(f[0]);
            };

            // The configuration is read once here to prefill the token and endpoint boxes. Later
            // actions read it again, so edits saved elsewhere are picked up.
            AppConfig cfg = Program.LoadConfig();
            // The menu strip is not docked. It sits inside the title bar's flow layout, on the
            // same row as the brand labels, and its top padding lines it up vertically with them.
            menuStrip = BuildAcrobatMenuStrip();

            // Acrobat Title Bar & Ribbon
            menuStrip.Dock = DockStyle.None;
            menuStrip.AutoSize = true;
            menuStrip.Padding = new Padding(4, 9, 4, 0);

            // Custom title bar. Its left side holds the brand and menus, and its right side holds
            // the window and action buttons.
            titleBar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(11, 18, 34), Padding = new Padding(12, 0, 8, 0) };

            // Auto-sized so the left group takes only the width of the logo, labels and menu.
            titleLeftPanel = new Panel { Dock = DockStyle.Left, AutoSize = true, BackColor = Color.Transparent };
            FlowLayoutPanel titleLeftFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Padding = new Padding(0), Margin = new Padding(0) };

            // The logo image comes from the same embedded icon resource, rendered at 32 px and
            // scaled to 22 px. Without the resource, the box stays empty.
            picBrandLogo = new PictureBox { Size = new Size(22, 22), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 12, 8, 0), BackColor = Color.Transparent };
            try
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand_logo.ico"))
                {
                    if (st != null) picBrandLogo.Image = new Icon(st, 32, 32).ToBitmap();
                }
            }
            catch { }

            lblBrandTitle = new Label { Text = "Brilator", AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.White, Margin = new Padding(0, 12, 2, 0) };
            lblBrandSub = new Label { Text = "PDF", AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Regular), ForeColor = Color.FromArgb(96, 165, 250), Margin = new Padding(0, 12, 10, 0) };
            lblTitleDiv = new Label { Text = "|", AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(51, 65, 85), Margin = new Padding(0, 12, 8, 0) };

            titleLeftFlow.Controls.Add(picBrandLogo);
            titleLeftFlow.Controls.Add(lblBrandTitle);
            titleLeftFlow.Controls.Add(lblBrandSub);
            titleLeftFlow.Controls.Add(lblTitleDiv);
            titleLeftFlow.Controls.Add(menuStrip);
            titleLeftPanel.Controls.Add(titleLeftFlow);

            // A fixed 520 px is reserved for the right-hand group. Because the flow runs right to
            // left, the first control added sits furthest right: close, maximize, minimize, then
            // theme, export, the panel toggle, the engine pill and the document name.
            titleRightPanel = new Panel { Dock = DockStyle.Right, Width = 520, BackColor = Color.Transparent };
            FlowLayoutPanel titleRightFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 8, 0, 0)
            };

            btnWinClose = MakeTitleWinBtn("✕", true, delegate(object s, EventArgs e) { this.Close(); });
            btnWinMax = MakeTitleWinBtn("❐", false, delegate(object s, EventArgs e) { ToggleMaximizeWindow(); });
            btnWinMin = MakeTitleWinBtn("—", false, delegate(object s, EventArgs e) { this.WindowState = FormWindowState.Minimized; });

            // Flips the theme and passes syncToWeb as true, so the page switches along with the
            // desktop chrome.
            btnHdrTheme = MakeTitlePillBtn("☀ Claro", Color.FromArgb(17, 28, 51), Color.FromArgb(241, 245, 249), delegate(object s, EventArgs e) { ApplyDesktopTheme(!isDarkTheme, true); });
            // Uses the page's export dialog if that function exists, and otherwise only switches
            // the page to its export ribbon tab.
            btnHdrExport = MakeTitlePillBtn("Exportar", Color.FromArgb(16, 185, 129), Color.White, delegate(object s, EventArgs e) { ExecStudio("if(typeof studioOpenExportModal==='function') studioOpenExportModal(); else acroSwitchRibbon('export');"); });
            // The ICP-Brasil pill only shows or hides the side panel. It does not start signing.
            btnHdrIcp = MakeTitlePillBtn("ICP-Brasil", Color.FromArgb(30, 58, 138), Color.FromArgb(191, 219, 254), delegate(object s, EventArgs e) { ToggleRightPane(); });

            lblEnginePill = new Label { Text = "● Motor Ativo", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(52, 211, 153), BackColor = Color.FromArgb(13, 42, 46), Padding = new Padding(8, 5, 8, 5), Margin = new Padding(0, 1, 6, 0) };
            // Shows the initial file name if one was passed. MaximumSize together with
            // AutoEllipsis cuts long names off at 160 px.
            lblHeaderDoc = new Label { Text = string.IsNullOrEmpty(activeLocalPdfPath) ? "" : Path.GetFileName(activeLocalPdfPath), AutoSize = true, MaximumSize = new Size(160, 26), AutoEllipsis = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(148, 163, 184), Margin = new Padding(0, 5, 8, 0) };

            titleRightFlow.Controls.Add(btnWinClose);
            titleRightFlow.Controls.Add(btnWinMax);
            titleRightFlow.Controls.Add(btnWinMin);
            titleRightFlow.Controls.Add(btnHdrTheme);
            titleRightFlow.Controls.Add(btnHdrExport);
            titleRightFlow.Controls.Add(btnHdrIcp);
            titleRightFlow.Controls.Add(lblEnginePill);
            titleRightFlow.Controls.Add(lblHeaderDoc);

            titleRightPanel.Controls.Add(titleRightFlow);
            titleBar.Controls.Add(titleRightPanel);
            titleBar.Controls.Add(titleLeftPanel);

            // A double left click toggles maximize, like a native caption. A single left press
            // releases mouse capture and sends the window WM_NCLBUTTONDOWN with HTCAPTION, so
            // Windows runs its own move loop. Other buttons are ignored.
            MouseEventHandler dragHandler = delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left)
                {
                    if (e.Clicks == 2) ToggleMaximizeWindow();
                    else
                    {
                        try { ReleaseCapture(); SendMessage(this.Handle, 0xA1, 0x2, 0); } catch { }
                    }
                }
            };
            // Attached to the bar and to the non-interactive children that cover it, because a
            // press on a child would not reach the bar's own handler.
            titleBar.MouseDown += dragHandler;
            titleLeftFlow.MouseDown += dragHandler;
            titleRightFlow.MouseDown += dragHandler;
            lblBrandTitle.MouseDown += dragHandler;
            lblBrandSub.MouseDown += dragHandler;
            lblHeaderDoc.MouseDown += dragHandler;

            // Acrobat Bottom Status Bar
            statusStrip = new StatusStrip
            {
                BackColor = Color.FromArgb(11, 18, 34),
                ForeColor = Color.FromArgb(148, 163, 184),
                SizingGrip = true
            };
            // Spring lets this label take all spare width, keeping the engine and version labels
            // pushed to the right.
            statusDocLbl = new ToolStripStatusLabel("Pronto • Arraste um PDF ou clique em Abrir")
            {
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            statusEngineLbl = new ToolStripStatusLabel("Motor: Inicializando Chromium WebView2...")
            {
                ForeColor = Color.FromArgb(56, 189, 248)
            };
            statusSysLbl = new ToolStripStatusLabel("v3.1.0")
            {
                ForeColor = Color.FromArgb(148, 163, 184)
            };

            statusStrip.Items.Add(statusDocLbl);
            statusStrip.Items.Add(new ToolStripSeparator());
            statusStrip.Items.Add(statusEngineLbl);
            statusStrip.Items.Add(new ToolStripSeparator());
            statusStrip.Items.Add(statusSysLbl);

            // Main Split Container
            mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Size = new Size(1280, 760),
                SplitterWidth = 5,
                BackColor = Color.FromArgb(30, 41, 59)
            };
            mainSplit.Panel1.BackColor = Color.FromArgb(30, 35, 45);
            mainSplit.Panel2.BackColor = Color.FromArgb(15, 23, 42);

            // Studio WebView2
            wvStudio = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(15, 23, 42)
            };
            mainSplit.Panel1.Controls.Add(wvStudio);

            // ICP-Brasil Signer Panel (Right Side)
            rightScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
            int y = 10;

            AddPanelLabel(rightScroll, "DOCUMENTO ATIVO", 12, y, Color.FromArgb(96, 165, 250), true); y += 22;
            AddPanelLabel(rightScroll, "Caminho Local / Nome:", 12, y, Color.FromArgb(203, 213, 225), false); y += 20;
            // Prefilled with the command-line path, or left empty when none was accepted.
            txtPdfPath = AddPanelTextBox(rightScroll, activeLocalPdfPath, 12, y, 336); y += 28;
            lblDocMeta = AddPanelLabel(rightScroll, "Carregando documento no estúdio...", 12, y, Color.FromArgb(148, 163, 184), false); lblDocMeta.MaximumSize = new Size(340, 36); y += 24;
            lblSha = AddPanelLabel(rightScroll, "SHA-256: -", 12, y, Color.FromArgb(96, 165, 250), false); lblSha.MaximumSize = new Size(340, 42); y += 42;

            AddPanelLabel(rightScroll, "ASSINATURA DIGITAL ICP-BRASIL (A1 / TOKEN A3)", 12, y, Color.FromArgb(96, 165, 250), true); y += 22;
            AddPanelLabel(rightScroll, "Certificado Windows (CurrentUser\\My):", 12, y, Color.FromArgb(203, 213, 225), false); y += 20;
            // Filled by RefreshCerts. Index 0 is always a placeholder whose certificate is null.
            cmbCerts = new ComboBox { Location = new Point(12, y), Width = 266, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(17, 28, 45), ForeColor = Color.White };
            rightScroll.Controls.Add(cmbCerts);
            // Reloads the certificate list on demand, for example after a hardware token has been
            // plugged in.
            Button btnRefreshCerts = MakeDockBtn(rightScroll, "Ler", 284, y - 1, 64, 26, Color.FromArgb(30, 41, 59)); btnRefreshCerts.Click += delegate { RefreshCerts(); }; y += 32;

            AddPanelLabel(rightScroll, "Ou Arquivo .PFX (A1) + Senha:", 12, y, Color.FromArgb(203, 213, 225), false); y += 20;
            txtPfxPath = AddPanelTextBox(rightScroll, "", 12, y, 150);
            // Masked input for the .pfx password. LoadPfxCert reads it only when Abrir is clicked.
            txtPfxPass = AddPanelTextBox(rightScroll, "", 168, y, 72); txtPfxPass.UseSystemPasswordChar = true;
            // .PFX only fills the path box. Abrir actually opens the file and sets customPfxCert.
            Button btnPickPfx = MakeDockBtn(rightScroll, ".PFX", 246, y - 1, 48, 25, Color.FromArgb(30, 41, 59)); btnPickPfx.Click += delegate { PickPfx(); };
            Button btnLoadPfx = MakeDockBtn(rightScroll, "Abrir", 298, y - 1, 50, 25, Color.FromArgb(30, 41, 59)); btnLoadPfx.Click += delegate { LoadPfxCert(); }; y += 30;

            AddPanelLabel(rightScroll, "Signatário (se sem token) / CPF-CNPJ:", 12, y, Color.FromArgb(203, 213, 225), false); y += 20;
            // Defaults the signer name to the Windows user name. It is passed, together with the
            // tax-id box, to every signing call.
            txtFallbackName = AddPanelTextBox(rightScroll, Environment.UserName, 12, y, 200);
            txtFallbackTax = AddPanelTextBox(rightScroll, "", 218, y, 130); y += 32;

            // Same action as the F9 menu item and the quick-toolbar sign button.
            Button btnSignMain = MakeDockBtn(rightScroll, "ASSINAR PDF ATUAL + MANIFESTO QR", 12, y, 336, 38, Color.FromArgb(16, 185, 129)); btnSignMain.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); btnSignMain.Click += delegate { DoSignCurrentEditedPdf(); };
            y += 48;

            AddPanelLabel(rightScroll, "CONFIGURAÇÃO NUVEM & WINDOWS", 12, y, Color.FromArgb(96, 165, 250), true); y += 22;

            AddPanelLabel(rightScroll, "Token Org.:", 12, y, Color.FromArgb(203, 213, 225), false);
            // Prefilled from the saved configuration. The live text is what LoadStudioUrl, install
            // and signing use.
            txtToken = AddPanelTextBox(rightScroll, cfg.org_token, 105, y - 2, 243); y += 28;

            AddPanelLabel(rightScroll, "Endpoint API:", 12, y, Color.FromArgb(203, 213, 225), false);
            txtApi = AddPanelTextBox(rightScroll, cfg.api_url, 105, y - 2, 243); y += 30;

            // Saves first and then reloads the page, so a changed token or portal URL takes effect
            // in the new navigation.
            Button btnSaveConfig = MakeDockBtn(rightScroll, "Salvar Config", 12, y, 110, 28, Color.FromArgb(30, 41, 59)); btnSaveConfig.Click += delegate { SaveUiConfig(); LoadStudioUrl(); };
            // Errors go to a message box. The status label is refreshed only when the install call
            // returns normally.
            Button btnInstall = MakeDockBtn(rightScroll, "Instalar Win", 126, y, 110, 28, Color.FromArgb(37, 99, 235)); btnInstall.Click += delegate {
                try { Program.Install(txtToken.Text, txtApi.Text, false); UpdateSysStatus(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            };
            Button btnUninstall = MakeDockBtn(rightScroll, "Remover", 240, y, 108, 28, Color.FromArgb(153, 27, 27)); btnUninstall.Click += delegate {
                try { Program.Uninstall(false); UpdateSysStatus(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            };
            y += 34;

            // Amber until UpdateSysStatus finds the installed executable.
            lblSysStatus = AddPanelLabel(rightScroll, "", 12, y, Color.FromArgb(251, 191, 36), false); lblSysStatus.MaximumSize = new Size(340, 32);
            UpdateSysStatus(); y += 30;

            AddPanelLabel(rightScroll, "CONSOLE DE AUDITORIA:", 12, y, Color.FromArgb(148, 163, 184), true); y += 20;
            // Read-only audit console filled by Log. Lines are only appended, never trimmed.
            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, y), Size = new Size(336, 175), BackColor = Color.FromArgb(2, 6, 23), ForeColor = Color.FromArgb(147, 197, 253), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.5f) };
            rightScroll.Controls.Add(txtLog);

            mainSplit.Panel2.Controls.Add(rightScroll);
            // The side panel starts hidden. ToggleRightPane and the signing paths reveal it.
            mainSplit.Panel2Collapsed = true;

            // Docking order matters here. Controls added later are docked first and take the outer
            // edges, so the status strip ends up at the very bottom, the title bar at the top, the
            // quick toolbar just below it, and the split container fills what remains.
            Controls.Add(mainSplit);
            Controls.Add(BuildQuickToolStrip());
            Controls.Add(titleBar);
            Controls.Add(statusStrip);
            // Registers the menu strip as the form's main menu even though it lives inside the
            // title bar.
            MainMenuStrip = menuStrip;

            // Splitter sizes are applied only once the container has a real width, because minimum
            // sizes larger than the container would throw; that is also what the empty catch is
            // for. For a 1340 px container, the distance becomes max(660, 1340 - 385) = 955, which
            // leaves 380 px after the 5 px splitter for the side panel.
            Load += delegate {
                try
                {
                    if (mainSplit.Width > 700)
                    {
                        mainSplit.Panel1MinSize = 300;
                        mainSplit.Panel2MinSize = 340;
                        mainSplit.SplitterDistance = Math.Max(660, mainSplit.Width - 385);
                    }
                }
                catch { }
                // Not awaited. The method is async void and reports its own failures.
                InitWebView2Async();
            };

            // Certificates are listed before the form shows, so the combo already has a selection.
            RefreshCerts();
            Log("LorbeVik Pro v3.1.0 pronto. Inicializando Estúdio Acrobat...");
        }

        /// <summary>
        /// Flat caption button with no border. The close button gets a red hover background and the
        /// others a subtle one, which ApplyDesktopTheme later adjusts.
        /// </summary>
        private Button MakeTitleWinBtn(string text, bool isClose, EventHandler onClick)
        {
            Button b = new Button
            {
                Text = text,
                Size = new Size(32, 29),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 0, 0, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = isClose ? Color.FromArgb(239, 68, 68) : Color.FromArgb(23, 37, 66);
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Auto-sized flat button with a one-pixel, partly transparent border, used for the
        /// title-bar actions.
        /// </summary>
        private Button MakeTitlePillBtn(string text, Color bg, Color fg, EventHandler onClick)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = fg,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Padding = new Padding(8, 0, 8, 0),
                Margin = new Padding(0, 0, 6, 0)
            };
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(40, 148, 163, 184);
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Recomputes MaximizedBounds from the monitor the window is on before toggling, then
        /// updates the maximize glyph to match the new state.
        /// </summary>
        private void ToggleMaximizeWindow()
        {
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = (WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
            if (btnWinMax != null) btnWinMax.Text = (WindowState == FormWindowState.Maximized) ? "❐" : "□";
        }

        /// <summary>
        /// Gives the borderless form resize edges. On WM_NCHITTEST in the normal state, a point
        /// within 6 px of an edge returns the matching edge or corner hit-test code, so Windows
        /// shows resize cursors and performs the sizing. Corners are tested before edges, so a
        /// point near both gets the diagonal code. Maximized or minimized windows, and interior
        /// points, fall through to default handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal)
            {
                // LParam carries screen coordinates as two signed 16-bit halves. The short casts
                // keep negative values for monitors left of or above the primary one, so a low
                // half of 0xFFF6 becomes -10. The result is converted to client coordinates, which
                // the tests below compare with ClientSize.
                Point screenPoint = this.PointToClient(new Point((short)(m.LParam.ToInt32() & 0xFFFF), (short)((m.LParam.ToInt32() >> 16) & 0xFFFF)));
                // Width of the grab zone. With a 1340 px client width, x from 1334 up counts as
                // the right edge and x below 6 as the left edge.
                int border = 6;
                bool left = screenPoint.X < border;
                bool right = screenPoint.X >= this.ClientSize.Width - border;
                bool top = screenPoint.Y < border;
                bool bottom = screenPoint.Y >= this.ClientSize.Height - border;

                // Corner codes come first; a point matching two edges never reaches the
                // single-edge checks.
                if (top && left) { m.Result = (IntPtr)13; return; }
                if (top && right) { m.Result = (IntPtr)14; return; }
                if (bottom && left) { m.Result = (IntPtr)16; return; }
                if (bottom && right) { m.Result = (IntPtr)17; return; }
                if (left) { m.Result = (IntPtr)10; return; }
                if (right) { m.Result = (IntPtr)11; return; }
                if (top) { m.Result = (IntPtr)12; return; }
                if (bottom) { m.Result = (IntPtr)15; return; }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Recolors the desktop chrome from a single palette chosen by the dark flag. When
        /// syncToWeb is true and the page is ready, it also asks the page to switch. Calls that
        /// start from the page pass false, so a theme change does not echo back and forth.
        /// </summary>
        private void ApplyDesktopTheme(bool dark, bool syncToWeb)
        {
            isDarkTheme = dark;
            Color bgApp = dark ? Color.FromArgb(6, 18, 37) : Color.FromArgb(241, 245, 249);
            Color bgToolbar = dark ? Color.FromArgb(11, 18, 34) : Color.FromArgb(255, 255, 255);
            Color bgPanel = dark ? Color.FromArgb(13, 21, 39) : Color.FromArgb(248, 250, 252);
            Color colorText = dark ? Color.FromArgb(241, 245, 249) : Color.FromArgb(15, 23, 42);
            Color colorMuted = dark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105);
            Color colorAccent = dark ? Color.FromArgb(96, 165, 250) : Color.FromArgb(2, 132, 199);

            this.BackColor = bgApp;
            this.ForeColor = colorText;
            titleBar.BackColor = bgToolbar;
            statusStrip.BackColor = bgToolbar;
            statusStrip.ForeColor = colorMuted;
            mainSplit.BackColor = dark ? Color.FromArgb(30, 41, 59) : Color.FromArgb(203, 213, 225);
            mainSplit.Panel1.BackColor = bgApp;
            mainSplit.Panel2.BackColor = bgPanel;
            if (rightScroll != null) rightScroll.BackColor = bgPanel;
            if (wvStudio != null) wvStudio.DefaultBackgroundColor = bgApp;

            lblBrandTitle.ForeColor = dark ? Color.White : Color.FromArgb(15, 23, 42);
            lblBrandSub.ForeColor = colorAccent;
            lblTitleDiv.ForeColor = dark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(203, 213, 225);
            lblHeaderDoc.ForeColor = colorMuted;

            menuStrip.BackColor = bgToolbar;
            menuStrip.ForeColor = colorText;
            // A new renderer is assigned because the renderer carries the dark or light choice
            // made at construction.
            menuStrip.Renderer = new DarkAcrobatRenderer(dark);

            btnHdrTheme.Text = dark ? "☀ Claro" : "🌙 Escuro";
            btnHdrTheme.BackColor = dark ? Color.FromArgb(17, 28, 51) : Color.FromArgb(241, 245, 249);
            btnHdrTheme.ForeColor = colorText;
            lblEnginePill.BackColor = dark ? Color.FromArgb(13, 42, 46) : Color.FromArgb(209, 250, 229);
            lblEnginePill.ForeColor = dark ? Color.FromArgb(52, 211, 153) : Color.FromArgb(5, 150, 105);

            // Only the three window buttons are recolored here. The close button keeps its red
            // hover in both themes.
            foreach (Button btn in new[] { btnWinMin, btnWinMax, btnWinClose })
            {
                btn.ForeColor = colorMuted;
                if (btn != btnWinClose) btn.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(23, 37, 66) : Color.FromArgb(226, 232, 240);
            }

            if (syncToWeb && studioReady && wvStudio != null && wvStudio.CoreWebView2 != null)
            {
                // Prefers the page's desktopSetTheme bridge and falls back to applyTheme when only
                // that function exists. If neither exists, the script does nothing.
                ExecStudio("if(typeof window.desktopSetTheme==='function') window.desktopSetTheme('" + (dark ? "dark" : "light") + "'); else if(typeof applyTheme==='function') applyTheme('" + (dark ? "dark" : "light") + "');");
            }
        }

        /// <summary>
        /// Builds the top menus. Most items map to a page function through ExecStudio or
        /// ActivateRibbonTool, and the rest call host methods such as PickPdf, RequestSaveCurrent,
        /// DoSignCurrentEditedPdf, or the install actions. The named script functions must exist on
        /// the loaded page, since ExecStudio never inspects the script's result.
        /// </summary>
        private MenuStrip BuildAcrobatMenuStrip()
        {
            MenuStrip strip = new MenuStrip
            {
                BackColor = Color.FromArgb(11, 18, 34),
                ForeColor = Color.FromArgb(241, 245, 249),
                Renderer = new DarkAcrobatRenderer(true),
                Font = new Font("Segoe UI", 9.25f)
            };

            ToolStripMenuItem mnuFile = new ToolStripMenuItem("Arquivo");
            mnuFile.DropDownItems.Add(MakeMenuItem("Abrir PDF...", Keys.Control | Keys.O, delegate { PickPdf(); }));
            mnuFile.DropDownItems.Add(MakeMenuItem("Novo PDF em Branco (A4)", Keys.Control | Keys.N, delegate { ExecStudio("acroSwitchRibbon('file'); studioCreateBlankPdf();"); }));
            mnuFile.DropDownItems.Add(MakeMenuItem("Abrir Contrato Modelo", Keys.None, delegate { ExecStudio("acroSwitchRibbon('file'); studioCreateSamplePdf();"); }));
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(MakeMenuItem("Salvar", Keys.Control | Keys.S, delegate { RequestSaveCurrent(); }));
            // Always requests a save_as round trip, even when an active local file exists, so the
            // pdf_bytes handler always shows a save dialog.
            mnuFile.DropDownItems.Add(MakeMenuItem("Salvar Como...", Keys.Control | Keys.Shift | Keys.S, delegate { ExecStudio("window.desktopSendPdfToHost('save_as');"); }));
            mnuFile.DropDownItems.Add(MakeMenuItem("Imprimir...", Keys.Control | Keys.P, delegate { ExecStudio("studioPrintCurrentPdf();"); }));
            mnuFile.DropDownItems.Add(MakeMenuItem("Propriedades e Metadados...", Keys.None, delegate { ExecStudio("openMetadataModal();"); }));
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            // Shows Alt+F4 as its shortcut and closes the form like the title-bar close button.
            mnuFile.DropDownItems.Add(MakeMenuItem("Sair", Keys.Alt | Keys.F4, delegate { Close(); }));
            strip.Items.Add(mnuFile);

            ToolStripMenuItem mnuEdit = new ToolStripMenuItem("Editar");
            mnuEdit.DropDownItems.Add(MakeMenuItem("Desfazer", Keys.Control | Keys.Z, delegate { ExecStudio("studioUndo();"); }));
            mnuEdit.DropDownItems.Add(MakeMenuItem("Refazer", Keys.Control | Keys.Y, delegate { ExecStudio("studioRedo();"); }));
            mnuEdit.DropDownItems.Add(new ToolStripSeparator());
            mnuEdit.DropDownItems.Add(MakeMenuItem("Editar Texto Existente (Clique no PDF)", Keys.None, delegate { ActivateRibbonTool("edit", "edit_text"); }));
            mnuEdit.DropDownItems.Add(MakeMenuItem("Adicionar Novo Texto", Keys.None, delegate { ActivateRibbonTool("edit", "add_text"); }));
            mnuEdit.DropDownItems.Add(MakeMenuItem("Inserir Imagem / Logo", Keys.None, delegate { ExecStudio("acroSwitchRibbon('edit'); document.getElementById('studioImgInsertInput').click();"); }));
            mnuEdit.DropDownItems.Add(MakeMenuItem("Borracha / Cobertura Branca", Keys.None, delegate { ActivateRibbonTool("edit", "whiteout"); }));
            mnuEdit.DropDownItems.Add(MakeMenuItem("Selecionar / Navegar", Keys.None, delegate { ActivateRibbonTool("edit", "select"); }));
            mnuEdit.DropDownItems.Add(new ToolStripSeparator());
            mnuEdit.DropDownItems.Add(MakeMenuItem("Localizar no Documento...", Keys.Control | Keys.F, delegate { ExecStudio("window.desktopFocusSearch();"); }));
            strip.Items.Add(mnuEdit);

            ToolStripMenuItem mnuView = new ToolStripMenuItem("Visualizar");
            // Zoom steps by 0.15 in either direction. Ctrl+0 sets the zoom value and also syncs
            // the page's zoom selector.
            mnuView.DropDownItems.Add(MakeMenuItem("Aumentar Zoom", Keys.Control | Keys.Oemplus, delegate { ExecStudio("adjustZoom(0.15);"); }));
            mnuView.DropDownItems.Add(MakeMenuItem("Diminuir Zoom", Keys.Control | Keys.OemMinus, delegate { ExecStudio("adjustZoom(-0.15);"); }));
            mnuView.DropDownItems.Add(MakeMenuItem("Zoom 100%", Keys.Control | Keys.D0, delegate { ExecStudio("setZoomValue('1'); document.getElementById('studioZoomSelect').value='1';"); }));
            mnuView.DropDownItems.Add(MakeMenuItem("Visão em Grade de Páginas", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); toggleGridView();"); }));
            mnuView.DropDownItems.Add(new ToolStripSeparator());
            // Kept in a field so ToggleRightPane can update its check mark. F8 toggles the side
            // panel.
            menuToggleRightPane = MakeMenuItem("Painel Assinatura ICP-Brasil & Auditoria", Keys.F8, delegate { ToggleRightPane(); });
            menuToggleRightPane.Checked = false;
            mnuView.DropDownItems.Add(menuToggleRightPane);
            mnuView.DropDownItems.Add(MakeMenuItem("Abrir Estúdio no Navegador Externo", Keys.None, delegate { OpenWebStudioExternal(); }));
            strip.Items.Add(mnuView);

            ToolStripMenuItem mnuComment = new ToolStripMenuItem("Comentar");
            mnuComment.DropDownItems.Add(MakeMenuItem("Marca-Texto (Highlight)", Keys.None, delegate { ActivateRibbonTool("comment", "highlight"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Caneta / Desenho Livre", Keys.None, delegate { ActivateRibbonTool("comment", "draw"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Seta Indicativa", Keys.None, delegate { ActivateRibbonTool("comment", "arrow"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Linha", Keys.None, delegate { ActivateRibbonTool("comment", "line"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Retângulo", Keys.None, delegate { ActivateRibbonTool("comment", "rect"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Círculo / Elipse", Keys.None, delegate { ActivateRibbonTool("comment", "circle"); }));
            mnuComment.DropDownItems.Add(MakeMenuItem("Nota Adesiva", Keys.None, delegate { ActivateRibbonTool("comment", "sticky"); }));
            strip.Items.Add(mnuComment);

            ToolStripMenuItem mnuPages = new ToolStripMenuItem("Organizar");
            mnuPages.DropDownItems.Add(MakeMenuItem("Visão em Grade de Páginas", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); toggleGridView();"); }));
            mnuPages.DropDownItems.Add(MakeMenuItem("Juntar PDFs / Imagens (Merge)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); document.getElementById('studioMergeInput').click();"); }));
            mnuPages.DropDownItems.Add(MakeMenuItem("Extrair Páginas Selecionadas", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioSplitExtract();"); }));
            mnuPages.DropDownItems.Add(new ToolStripSeparator());
            mnuPages.DropDownItems.Add(MakeMenuItem("Inserir Página em Branco", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioInsertBlankAfterCurrent();"); }));
            // CUR_PAGE is evaluated in the page's scope when the script runs, so the action
            // applies to whatever page is current at that moment.
            mnuPages.DropDownItems.Add(MakeMenuItem("Duplicar Página Atual", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioDuplicatePage(CUR_PAGE - 1);"); }));
            mnuPages.DropDownItems.Add(MakeMenuItem("Girar Esquerda (-90°)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioRotatePage(CUR_PAGE - 1, -90);"); }));
            mnuPages.DropDownItems.Add(MakeMenuItem("Girar Direita (+90°)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioRotatePage(CUR_PAGE - 1, 90);"); }));
            mnuPages.DropDownItems.Add(new ToolStripSeparator());
            mnuPages.DropDownItems.Add(MakeMenuItem("Numerar Páginas (1/N)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioApplyBatesNumbers();"); }));
            mnuPages.DropDownItems.Add(MakeMenuItem("Aplicar Marca d'Água", Keys.None, delegate { ExecStudio("acroSwitchRibbon('organize'); studioApplyWatermarkPrompt();"); }));
            strip.Items.Add(mnuPages);

            ToolStripMenuItem mnuForms = new ToolStripMenuItem("Formulários");
            mnuForms.DropDownItems.Add(MakeMenuItem("Campo de Texto Preenchível (AcroForm)", Keys.None, delegate { ActivateRibbonTool("forms", "form_text"); }));
            mnuForms.DropDownItems.Add(MakeMenuItem("Caixa de Seleção (Checkbox)", Keys.None, delegate { ActivateRibbonTool("forms", "form_check"); }));
            mnuForms.DropDownItems.Add(MakeMenuItem("Lista Suspensa (Dropdown)", Keys.None, delegate { ActivateRibbonTool("forms", "form_dropdown"); }));
            strip.Items.Add(mnuForms);

            ToolStripMenuItem mnuSign = new ToolStripMenuItem("Assinar & Proteger");
            mnuSign.DropDownItems.Add(MakeMenuItem("Posicionar Assinatura Visual (Rubrica/Desenho)", Keys.None, delegate { ActivateRibbonTool("sign", "place_sign"); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Inserir Visto (✓)", Keys.None, delegate { ActivateRibbonTool("sign", "check_mark"); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Inserir Marca (✗)", Keys.None, delegate { ActivateRibbonTool("sign", "cross_mark"); }));
            mnuSign.DropDownItems.Add(new ToolStripSeparator());
            mnuSign.DropDownItems.Add(MakeMenuItem("Tarja Preta LGPD (Redação)", Keys.None, delegate { ActivateRibbonTool("protect", "redact"); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Aplicar Carimbo Corporativo", Keys.None, delegate { ActivateRibbonTool("protect", "stamp"); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Selar Rodapé com Hash SHA-256", Keys.None, delegate { ExecStudio("acroSwitchRibbon('protect'); studioStampFooterIntegrity();"); }));
            mnuSign.DropDownItems.Add(new ToolStripSeparator());
            // F9 shortcut for the same sign flow as the side-panel button.
            mnuSign.DropDownItems.Add(MakeMenuItem("Assinar Documento Atual com ICP-Brasil (A1/A3) + Manifesto QR", Keys.F9, delegate { DoSignCurrentEditedPdf(); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Enviar para Assinatura em Nuvem (Envelope)", Keys.None, delegate { ExecStudio("studioOpenEnvelopeFromCurrent();"); }));
            mnuSign.DropDownItems.Add(MakeMenuItem("Validar SHA-256 Online", Keys.None, delegate { ValidateOnline(); }));
            strip.Items.Add(mnuSign);

            ToolStripMenuItem mnuExport = new ToolStripMenuItem("Exportar");
            mnuExport.DropDownItems.Add(MakeMenuItem("Assistente de Exportação Moderno...", Keys.Control | Keys.E, delegate { ExecStudio("if(typeof studioOpenExportModal==='function') studioOpenExportModal(); else acroSwitchRibbon('export');"); }));
            mnuExport.DropDownItems.Add(new ToolStripSeparator());
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar para Word (.doc)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportWord();"); }));
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar Texto Puro (.txt)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportTxt();"); }));
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar Página Web (.html)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportHtml();"); }));
            mnuExport.DropDownItems.Add(new ToolStripSeparator());
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar Página Atual (.png)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportPngCurrent();"); }));
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar Página Atual (.jpg)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportJpgCurrent();"); }));
            mnuExport.DropDownItems.Add(MakeMenuItem("Exportar Todas as Páginas (.png)", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioExportAllPng();"); }));
            mnuExport.DropDownItems.Add(new ToolStripSeparator());
            mnuExport.DropDownItems.Add(MakeMenuItem("Comprimir / Otimizar PDF", Keys.None, delegate { ExecStudio("acroSwitchRibbon('export'); studioOptimizePdf();"); }));
            strip.Items.Add(mnuExport);

            ToolStripMenuItem mnuTools = new ToolStripMenuItem("Sistema");
            // F5 re-navigates through LoadStudioUrl, which resets studioReady until the page
            // reports ready again.
            mnuTools.DropDownItems.Add(MakeMenuItem("Recarregar Estúdio Editor", Keys.F5, delegate { LoadStudioUrl(); }));
            // Same install and uninstall calls as the side-panel buttons, with the same
            // message-box error handling.
            mnuTools.DropDownItems.Add(MakeMenuItem("Instalar no Windows (Menu Botão Direito + .pdf)", Keys.None, delegate {
                try { Program.Install(txtToken.Text, txtApi.Text, false); UpdateSysStatus(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }));
            mnuTools.DropDownItems.Add(MakeMenuItem("Desinstalar do Windows", Keys.None, delegate {
                try { Program.Uninstall(false); UpdateSysStatus(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }));
            mnuTools.DropDownItems.Add(new ToolStripSeparator());
            mnuTools.DropDownItems.Add(MakeMenuItem("Sobre o LorbeVik Pro", Keys.None, delegate { MessageBox.Show("LorbeVik Pro Desktop v3.1.0\nEditor PDF Estilo Acrobat + Assinador Digital ICP-Brasil (A1/A3) com Manifesto QR.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); }));
            strip.Items.Add(mnuTools);

            return strip;
        }

        /// <summary>
        /// Keys.None leaves ShortcutKeys unset, so those items get no keyboard shortcut.
        /// </summary>
        private ToolStripMenuItem MakeMenuItem(string text, Keys shortcut, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            if (shortcut != Keys.None) item.ShortcutKeys = shortcut;
            item.Click += onClick;
            return item;
        }

        /// <summary>
        /// Row of large buttons duplicating the most used menu actions, plus a right-aligned
        /// side-panel toggle.
        /// </summary>
        private ToolStrip BuildQuickToolStrip()
        {
            ToolStrip strip = new ToolStrip
            {
                BackColor = Color.FromArgb(27, 34, 49),
                ForeColor = Color.White,
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new DarkAcrobatRenderer(),
                Padding = new Padding(6, 3, 6, 3),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            strip.Items.Add(MakeQuickBtn("📂 Abrir", Color.FromArgb(234, 88, 12), delegate { PickPdf(); }));
            strip.Items.Add(MakeQuickBtn("💾 Salvar", Color.FromArgb(30, 41, 59), delegate { RequestSaveCurrent(); }));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(MakeQuickBtn("✏️ Editar Texto", Color.FromArgb(37, 99, 235), delegate { ActivateRibbonTool("edit", "edit_text"); }));
            strip.Items.Add(MakeQuickBtn("🔤 +Texto", Color.FromArgb(30, 41, 59), delegate { ActivateRibbonTool("edit", "add_text"); }));
            strip.Items.Add(MakeQuickBtn("🖍️ Destacar", Color.FromArgb(30, 41, 59), delegate { ActivateRibbonTool("comment", "highlight"); }));
            strip.Items.Add(MakeQuickBtn("✍️ Assinatura Visual", Color.FromArgb(30, 41, 59), delegate { ActivateRibbonTool("sign", "place_sign"); }));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(MakeQuickBtn("📘 Word (.doc)", Color.FromArgb(30, 41, 59), delegate { ExecStudio("acroSwitchRibbon('export'); studioExportWord();"); }));
            strip.Items.Add(MakeQuickBtn("🖼️ PNG", Color.FromArgb(30, 41, 59), delegate { ExecStudio("acroSwitchRibbon('export'); studioExportPngCurrent();"); }));
            strip.Items.Add(MakeQuickBtn("🗜️ Otimizar", Color.FromArgb(30, 41, 59), delegate { ExecStudio("acroSwitchRibbon('export'); studioOptimizePdf();"); }));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(MakeQuickBtn("🔐 Assinar ICP-Brasil", Color.FromArgb(5, 150, 105), delegate { DoSignCurrentEditedPdf(); }));

            // CheckOnClick is off, so the checked state changes only through ToggleRightPane and
            // stays in step with the View menu item.
            btnQuickToggleIcp = new ToolStripButton("◧ Painel ICP")
            {
                Alignment = ToolStripItemAlignment.Right,
                Checked = false,
                CheckOnClick = false,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                Margin = new Padding(2, 0, 4, 0)
            };
            btnQuickToggleIcp.Click += delegate { ToggleRightPane(); };
            strip.Items.Add(btnQuickToggleIcp);

            return strip;
        }

        /// <summary>
        /// Text button with its own background color and white text. The caller supplies the click
        /// action.
        /// </summary>
        private ToolStripButton MakeQuickBtn(string text, Color bg, EventHandler onClick)
        {
            ToolStripButton b = new ToolStripButton(text)
            {
                BackColor = bg,
                ForeColor = Color.White,
                Margin = new Padding(2, 1, 2, 1),
                Padding = new Padding(4, 2, 4, 2)
            };
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Creates a WebView2 environment with a per-user data folder under local application data,
        /// attaches the message and download handlers, and then navigates. Being async void, it
        /// catches its own exceptions. If start-up fails, CoreWebView2 stays null, which makes
        /// ExecStudio show a wait message and turns page-dependent actions into prompts.
        /// </summary>
        private async void InitWebView2Async()
        {
            try
            {
                string profileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVik", "wv2_profile");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(profileDir);

                // A null browser folder makes WebView2 use the installed runtime. The profile
                // folder holds the page's cookies and storage between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profileDir);
                await wvStudio.EnsureCoreWebView2Async(env);

                wvStudio.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                wvStudio.CoreWebView2.Settings.AreDevToolsEnabled = true;
                // Handlers are attached before the first navigation, so the studio_ready message
                // from the first load is not missed.
                wvStudio.CoreWebView2.WebMessageReceived += OnStudioWebMessage;
                wvStudio.CoreWebView2.DownloadStarting += OnStudioDownloadStarting;

                statusEngineLbl.Text = "Motor: Chromium WebView2 Ativo";
                statusEngineLbl.ForeColor = Color.FromArgb(52, 211, 153);

                LoadStudioUrl();
            }
            catch (Exception ex)
            {
                statusEngineLbl.Text = "Motor WebView2 indisponível";
                statusEngineLbl.ForeColor = Color.FromArgb(248, 113, 113);
                Log("ERRO WebView2: " + ex.Message);
                MessageBox.Show("Não foi possível inicializar o motor Chromium WebView2:\n" + ex.Message + "\n\nCertifique-se de que o Microsoft Edge WebView2 Runtime está instalado.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Navigates to the portal with the organization token and a desktop flag in the query
        /// string. The live token box wins over the saved token, and the portal base comes from the
        /// saved config or a built-in default. studioOrigin is recomputed and studioReady reset, so
        /// messages are accepted only from the new origin and actions wait for the new page's
        /// studio_ready.
        /// </summary>
        private void LoadStudioUrl()
        {
            // Does nothing until InitWebView2Async has finished creating the core.
            if (wvStudio == null || wvStudio.CoreWebView2 == null) return;
            AppConfig cfg = Program.LoadConfig();
            string tokenStr = string.IsNullOrWhiteSpace(txtToken.Text) ? cfg.org_token : txtToken.Text.Trim();
            // A trailing slash is trimmed so the appended path does not produce a double slash.
            string baseUrl = string.IsNullOrWhiteSpace(cfg.portal_url) ? "https://pdf.studio-portal.example" : cfg.portal_url.TrimEnd('/');
            // Escaping keeps characters such as & or = in the token from splitting the query; a&b
            // is sent as a%26b.
            string url = baseUrl + "/?org_token=" + Uri.EscapeDataString(tokenStr) + "&desktop=1";
            Uri baseUri;
            // GetLeftPart(Authority) keeps the scheme, host and any non-default port. A base that
            // does not parse leaves the origin empty, and OnStudioWebMessage then drops every
            // message.
            studioOrigin = Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri) ? baseUri.GetLeftPart(UriPartial.Authority) : "";
            studioReady = false;
            wvStudio.CoreWebView2.Navigate(url);
            Log("Carregando Estúdio Acrobat: " + baseUrl);
        }

        /// <summary>
        /// Runs script in the page without awaiting its result. Before the WebView2 core exists, it
        /// shows an informational box instead. It does not check studioReady, so calls made during
        /// navigation run against whatever document is loaded at that moment.
        /// </summary>
        private void ExecStudio(string jsCode)
        {
            if (wvStudio == null || wvStudio.CoreWebView2 == null)
            {
                MessageBox.Show("Aguarde o carregamento do Estúdio Editor.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            wvStudio.CoreWebView2.ExecuteScriptAsync(jsCode);
        }

        /// <summary>
        /// Switches the page to a ribbon tab and selects a tool there. Both names are inserted
        /// inside single quotes as given by the fixed callers.
        /// </summary>
        private void ActivateRibbonTool(string ribbonTab, string toolName)
        {
            ExecStudio("acroSwitchRibbon('" + ribbonTab + "'); setAcroTool('" + toolName + "');");
        }

        /// <summary>
        /// Only logs the exported file name and shows it in the status bar. The download itself
        /// proceeds with WebView2's default handling.
        /// </summary>
        private void OnStudioDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                string path = Path.GetFileName(e.ResultFilePath);
                Log("Exportação iniciada: " + path);
                statusDocLbl.Text = "Exportado: " + path;
            }
            catch { }
        }

        /// <summary>
        /// Dispatches JSON messages from the page by their type field. A message is dropped unless
        /// its source's scheme and authority equal studioOrigin (compared case-insensitively) and
        /// it is a non-empty string that parses into an object with a type key. Unknown types are
        /// ignored. Any exception in a branch, such as bad base64 or a failed write, is caught at
        /// the end and logged.
        /// </summary>
        private void OnStudioWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                Uri sourceUri;
                if (string.IsNullOrEmpty(studioOrigin)
                    || !Uri.TryCreate(e.Source, UriKind.Absolute, out sourceUri)
                    || !string.Equals(sourceUri.GetLeftPart(UriPartial.Authority), studioOrigin, StringComparison.OrdinalIgnoreCase))
                    return;

                // The page is expected to post a string containing JSON, which is parsed below.
                string raw = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(raw)) return;

                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The limit is raised because pdf_bytes messages carry whole documents as base64,
                // which can exceed the serializer's default length.
                ser.MaxJsonLength = int.MaxValue;
                var data = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
                if (data == null || !data.ContainsKey("type")) return;

                string type = Convert.ToString(data["type"]);

                // Marks the page ready, pushes the current desktop theme, and then hands over any
                // pending file. The pending path is cleared before injection, so a repeated
                // studio_ready does not load it a second time.
                if (type == "studio_ready")
                {
                    studioReady = true;
                    Log("Estúdio Acrobat pronto.");
                    ExecStudio("if(typeof window.desktopSetTheme==='function') window.desktopSetTheme('" + (isDarkTheme ? "dark" : "light") + "');");

                    if (!string.IsNullOrEmpty(pendingLocalPdfPath) && File.Exists(pendingLocalPdfPath))
                    {
                        string pPath = pendingLocalPdfPath;
                        pendingLocalPdfPath = "";
                        InjectPdfIntoStudio(pPath);
                    }
                }
                else if (type == "theme_changed")
                {
                    // A missing theme field counts as dark; only the word light, in any case,
                    // selects light. The desktop is re-themed with syncToWeb false, avoiding a
                    // message loop.
                    string newTheme = data.ContainsKey("theme") ? Convert.ToString(data["theme"]) : "dark";
                    bool useDark = !string.Equals(newTheme, "light", StringComparison.OrdinalIgnoreCase);
                    if (useDark != isDarkTheme) ApplyDesktopTheme(useDark, false);
                }
                else if (type == "open_local_pdf")
                {
                    PickPdf();
                }
                else if (type == "set_default_pdf_app")
                {
                    try
                    {
                        // Opens Windows' default-apps settings page through the shell. A failure
                        // is only logged.
                        Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
                        Log("Configurações de Aplicativos Padrão do Windows abertas para associar .pdf ao LorbeVik Pro");
                    }
                    catch (Exception ex) { Log("Não foi possível abrir Aplicativos Padrão: " + ex.Message); }
                }
                else if (type == "open_windows_cert_sign")
                {
                    // Reveals the side panel, then signs the active file as it is on disk, without
                    // first fetching the page's edited bytes.
                    if (mainSplit.Panel2Collapsed) ToggleRightPane();
                    if (!string.IsNullOrEmpty(activeLocalPdfPath) && File.Exists(activeLocalPdfPath))
                    {
                        ExecuteLocalIcpSignature(activeLocalPdfPath);
                    }
                    else
                    {
                        // PickPdf is modal, so the active path is already updated when the check
                        // after it runs. A cancelled picker skips signing.
                        PickPdf();
                        if (!string.IsNullOrEmpty(activeLocalPdfPath) && File.Exists(activeLocalPdfPath))
                            ExecuteLocalIcpSignature(activeLocalPdfPath);
                    }
                }
                else if (type == "doc_meta")
                {
                    // Missing fields fall back to documento.pdf, a dash, 1 page and 0 bytes.
                    // Non-numeric pages or bytes values make the conversions throw, which the
                    // outer catch logs.
                    string filename = data.ContainsKey("filename") ? Convert.ToString(data["filename"]) : "documento.pdf";
                    string sha = data.ContainsKey("sha256") ? Convert.ToString(data["sha256"]) : "-";
                    int pages = data.ContainsKey("pages") ? Convert.ToInt32(data["pages"]) : 1;
                    long bytes = data.ContainsKey("bytes") ? Convert.ToInt64(data["bytes"]) : 0;

                    // Size is shown in KB with one decimal; 250000 bytes shows as 244.1 KB.
                    lblDocMeta.Text = string.Format("{0} | {1:0.0} KB | {2} pág(s)", filename, bytes / 1024.0, pages);
                    lblSha.Text = "SHA-256: " + sha;
                    if (lblHeaderDoc != null) lblHeaderDoc.Text = filename;
                    // Only the first 12 hash characters are shown in the status bar. Shorter
                    // values are shown whole.
                    statusDocLbl.Text = string.Format("{0} • {1} pág(s) • SHA-256: {2}...",
                        filename, pages, sha.Length > 12 ? sha.Substring(0, 12) : sha);
                    this.Text = filename + " — LorbeVik Pro";
                }
                else if (type == "pdf_bytes")
                {
                    // Decodes the document and acts according to mode. An absent base64 field
                    // becomes an empty string, which decodes to zero bytes. Malformed base64
                    // throws and is logged by the outer catch.
                    string mode = data.ContainsKey("mode") ? Convert.ToString(data["mode"]) : "save_as";
                    string filename = data.ContainsKey("filename") ? Convert.ToString(data["filename"]) : "documento.pdf";
                    string b64Data = data.ContainsKey("base64") ? Convert.ToString(data["base64"]) : "";
                    byte[] bytes = Convert.FromBase64String(b64Data);

                    // save_current overwrites the active file only while it still exists on disk.
                    // Otherwise it falls through to the save dialog, just like save_as.
                    if (mode == "save_current" && !string.IsNullOrEmpty(activeLocalPdfPath) && File.Exists(activeLocalPdfPath))
                    {
                        File.WriteAllBytes(activeLocalPdfPath, bytes);
                        Log("PDF salvo diretamente em: " + activeLocalPdfPath);
                        statusDocLbl.Text = "Salvo em " + activeLocalPdfPath;
                    }
                    else if (mode == "save_as" || mode == "save_current")
                    {
                        using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Arquivo PDF (*.pdf)|*.pdf", FileName = filename })
                        {
                            if (sfd.ShowDialog() == DialogResult.OK)
                            {
                                File.WriteAllBytes(sfd.FileName, bytes);
                                // The chosen file becomes the active document, so the next Save
                                // writes there directly.
                                activeLocalPdfPath = sfd.FileName;
                                txtPdfPath.Text = activeLocalPdfPath;
                                Log("PDF salvo em: " + sfd.FileName);
                                statusDocLbl.Text = "Salvo em " + sfd.FileName;
                            }
                        }
                    }
                    else if (mode == "sign_icp")
                    {
                        // Reuses the active path if its folder exists, so the edited bytes
                        // overwrite that file before signing. Otherwise it asks where to save, and
                        // a cancelled dialog ends the operation without writing or signing.
                        string pdfSavePath = activeLocalPdfPath;
                        if (string.IsNullOrEmpty(pdfSavePath) || !Directory.Exists(Path.GetDirectoryName(pdfSavePath)))
                        {
                            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Arquivo PDF (*.pdf)|*.pdf", FileName = filename, Title = "Escolha onde salvar o PDF editado antes de assinar" })
                            {
                                if (sfd.ShowDialog() != DialogResult.OK) return;
                                pdfSavePath = sfd.FileName;
                            }
                        }
                        File.WriteAllBytes(pdfSavePath, bytes);
                        activeLocalPdfPath = pdfSavePath;
                        txtPdfPath.Text = pdfSavePath;

                        // Signs the file just written, so the signature covers the page's current
                        // edits.
                        ExecuteLocalIcpSignature(pdfSavePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ERRO ponte Desktop: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a local file to the page as base64 through desktopOpenPdfBase64. Both arguments
        /// are JSON-serialized, so they arrive as quoted, escaped string literals, and a quote
        /// inside a file name cannot end the string early. Read or script errors are logged, not
        /// thrown. Callers check page readiness before calling.
        /// </summary>
        private void InjectPdfIntoStudio(string path)
        {
            try
            {
                string b64 = Convert.ToBase64String(File.ReadAllBytes(path));

                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                string name = ser.Serialize(Path.GetFileName(path));
                string bs = ser.Serialize(b64);

                string js = "window.desktopOpenPdfBase64(" + bs + ", " + name + ");";
                wvStudio.CoreWebView2.ExecuteScriptAsync(js);
                Log("PDF carregado no Editor Acrobat: " + path);
            }
            catch (Exception ex)
            {
                Log("Erro ao carregar PDF no Estúdio: " + ex.Message);
            }
        }

        /// <summary>
        /// Flips the side panel's collapsed state and copies the new visibility to the menu check
        /// mark and the toolbar button.
        /// </summary>
        private void ToggleRightPane()
        {
            mainSplit.Panel2Collapsed = !mainSplit.Panel2Collapsed;
            bool vis = !mainSplit.Panel2Collapsed;
            if (menuToggleRightPane != null) menuToggleRightPane.Checked = vis;
            if (btnQuickToggleIcp != null) btnQuickToggleIcp.Checked = vis;
        }

        /// <summary>
        /// Asks the page to post its current bytes, with mode save_current when the active file
        /// exists and save_as otherwise. The actual write happens when the pdf_bytes message comes
        /// back. Before the page is ready, it only shows a prompt.
        /// </summary>
        private void RequestSaveCurrent()
        {
            if (wvStudio != null && wvStudio.CoreWebView2 != null && studioReady)
            {
                string mode = (!string.IsNullOrEmpty(activeLocalPdfPath) && File.Exists(activeLocalPdfPath)) ? "save_current" : "save_as";
                ExecStudio("window.desktopSendPdfToHost('" + mode + "');");
            }
            else MessageBox.Show("Abra um PDF no Estúdio primeiro.", "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Loads the saved config, overwrites the token and API URL with the trimmed box values,
        /// and derives portal_url from the API URL's scheme and authority, dropping its path but
        /// keeping a non-default port. If the API URL does not parse, portal_url keeps its saved
        /// value.
        /// </summary>
        private void SaveUiConfig()
        {
            AppConfig c = Program.LoadConfig();
            c.org_token = txtToken.Text.Trim();
            c.api_url = txtApi.Text.Trim();
            try { Uri u = new Uri(c.api_url); c.portal_url = u.Scheme + "://" + u.Authority; } catch { }
            Program.SaveConfig(c);
            Log("Configuração salva em C:\\ProgramData\\LorbeVik\\config.json");
        }

        /// <summary>
        /// Infers installation solely from whether the executable exists at a fixed Program Files
        /// location, and colors the label green or amber to match.
        /// </summary>
        private void UpdateSysStatus()
        {
            bool installed = File.Exists(@"C:\Program Files\Brilator\PDF\LorbeVik.exe");
            lblSysStatus.Text = installed ? "✔ Instalado em Program Files (Menu Botão Direito + .pdf ativos)" : "⚠ Modo Portátil (clique em 'Instalar Win' para integrar ao sistema)";
            lblSysStatus.ForeColor = installed ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36);
        }

        /// <summary>
        /// Adds an auto-sized label at absolute coordinates. Section headers use 9 pt bold, and
        /// other labels 8.5 pt regular.
        /// </summary>
        private Label AddPanelLabel(Control parent, string text, int x, int y, Color col, bool bold)
        {
            Label l = new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = col, Font = new Font("Segoe UI", bold ? 9f : 8.5f, bold ? FontStyle.Bold : FontStyle.Regular) };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Adds a flat, dark single-line text box of the given width at absolute coordinates.
        /// </summary>
        private TextBox AddPanelTextBox(Control parent, string val, int x, int y, int w)
        {
            TextBox t = new TextBox { Text = val, Location = new Point(x, y), Width = w, BackColor = Color.FromArgb(17, 28, 45), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Adds a flat button at absolute coordinates. The caller wires its click handler
        /// afterwards.
        /// </summary>
        private Button MakeDockBtn(Control parent, string text, int x, int y, int w, int h, Color bg)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), BackColor = bg, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Appends a timestamped line to the console. Calls made before txtLog exists are silently
        /// ignored.
        /// </summary>
        private void Log(string msg)
        {
            if (txtLog == null) return;
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
        }

        /// <summary>
        /// Modal .pdf picker. Cancelling changes nothing; choosing a file goes through LoadPdfFile.
        /// </summary>
        private void PickPdf()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Arquivos PDF (*.pdf)|*.pdf" })
            {
                if (dlg.ShowDialog() == DialogResult.OK) LoadPdfFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Makes the file the active document, shows its size, status, page count and SHA-256 from
        /// local inspection, and then either injects it into a ready page or parks it for
        /// studio_ready. The page count is shown as at least 1.
        /// </summary>
        private void LoadPdfFile(string path)
        {
            try
            {
                // Assigned before inspection, so the path stays active even if hashing or
                // inspection throws; in that case the hash label shows the error message.
                activeLocalPdfPath = path;
                txtPdfPath.Text = path;

                FileInfo fi = new FileInfo(path);
                string sha = Program.ComputeSha256(path);
                string docStatus; int pages;
                Program.InspectPdfBasics(path, out docStatus, out pages);

                lblDocMeta.Text = string.Format("{0} | {1:0.0} KB | {2} | Págs: {3}", Path.GetFileName(path), fi.Length / 1024.0, docStatus, Math.Max(1, pages));
                lblSha.Text = "SHA-256: " + sha;

                if (studioReady && wvStudio != null && wvStudio.CoreWebView2 != null)
                {
                    InjectPdfIntoStudio(path);
                }
                else
                {
                    pendingLocalPdfPath = path;
                }
            }
            catch (Exception ex) { lblSha.Text = "Erro: " + ex.Message; }
        }

        /// <summary>
        /// Builds the same portal URL as LoadStudioUrl but without the desktop flag, and opens it
        /// in the default browser through the shell.
        /// </summary>
        private void OpenWebStudioExternal()
        {
            AppConfig cfg = Program.LoadConfig();
            string tokenStr = string.IsNullOrWhiteSpace(txtToken.Text) ? cfg.org_token : txtToken.Text.Trim();
            string baseUrl = string.IsNullOrWhiteSpace(cfg.portal_url) ? "https://pdf.studio-portal.example" : cfg.portal_url.TrimEnd('/');
            string url = baseUrl + "/?org_token=" + Uri.EscapeDataString(tokenStr);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the portal's verify query with the active file's SHA-256, or with a fixed demo
        /// code when there is no existing active file.
        /// </summary>
        private void ValidateOnline()
        {
            string pPath = activeLocalPdfPath;
            AppConfig cfg = Program.LoadConfig();
            string baseUrl = string.IsNullOrWhiteSpace(cfg.portal_url) ? "https://pdf.studio-portal.example" : cfg.portal_url.TrimEnd('/');
            string url = baseUrl + "/?verify=" + (!string.IsNullOrEmpty(pPath) && File.Exists(pPath) ? Program.ComputeSha256(pPath) : "GT-PDF-2026-DEMO01");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Only fills the path box. LoadPfxCert reads the file later, together with the password.
        /// </summary>
        private void PickPfx()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Certificados A1 (*.pfx;*.p12)|*.pfx;*.p12" })
            {
                if (dlg.ShowDialog() == DialogResult.OK) txtPfxPath.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Loads the certificate and its private key, marked exportable. If loading fails,
        /// customPfxCert keeps its previous value and a message box shows the error.
        /// </summary>
        private void LoadPfxCert()
        {
            try
            {
                customPfxCert = new X509Certificate2(txtPfxPath.Text.Trim(), txtPfxPass.Text, X509KeyStorageFlags.Exportable);
                Log("Certificado .pfx carregado: " + Program.ExtractCn(customPfxCert.Subject));
            }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir .pfx: " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the list with the null-certificate placeholder first and the Windows
        /// certificates after it. It selects the first real certificate if there is one, else the
        /// placeholder; with two certificates there are three items and index 1 is selected.
        /// </summary>
        private void RefreshCerts()
        {
            cmbCerts.Items.Clear();
            cmbCerts.Items.Add(new CertItem { Cert = null, Display = "(Sem Token físico — usar Assinatura Corporativa Local + Registro QR Code)" });
            foreach (CertItem ci in Program.LoadWindowsCertificates()) cmbCerts.Items.Add(ci);
            cmbCerts.SelectedIndex = cmbCerts.Items.Count > 1 ? 1 : 0;
        }

        /// <summary>
        /// Shows the side panel and then prefers signing the page's edited bytes through the
        /// sign_icp round trip. Without a ready page, it signs the active file on disk. With
        /// neither, it only opens a picker, and signing waits for a later request.
        /// </summary>
        private void DoSignCurrentEditedPdf()
        {
            if (mainSplit.Panel2Collapsed) ToggleRightPane();

            if (wvStudio != null && wvStudio.CoreWebView2 != null && studioReady)
                ExecStudio("window.desktopSendPdfToHost('sign_icp');");
            else if (!string.IsNullOrEmpty(activeLocalPdfPath) && File.Exists(activeLocalPdfPath))
                ExecuteLocalIcpSignature(activeLocalPdfPath);
            else PickPdf();
        }

        /// <summary>
        /// Saves a config built from the panel's token and API URL, then signs with the .pfx
        /// certificate if one is loaded, otherwise with the combo selection (the placeholder gives
        /// null). The result is read by key: the log and the optional browser launch use
        /// verify_code, signed_pdf, manifest_pdf, p7s_file and verify_url. Any failure, including a
        /// missing key, is logged and shown in a message box.
        /// </summary>
        private void ExecuteLocalIcpSignature(string pdfFilePath)
        {
            try
            {
                // Builds a fresh config rather than loading the saved one. portal_url starts at a
                // built-in default and is replaced by the API URL's scheme and authority when that
                // URL parses.
                AppConfig cfg = new AppConfig { org_token = txtToken.Text.Trim(), api_url = txtApi.Text.Trim(), portal_url = "https://pdf.studio-portal.example" };
                try { Uri u = new Uri(cfg.api_url); cfg.portal_url = u.Scheme + "://" + u.Authority; } catch { }
                Program.SaveConfig(cfg);

                X509Certificate2 certToUse = customPfxCert;
                // The is-check also handles a null selection, leaving certToUse null.
                if (certToUse == null && cmbCerts.SelectedItem is CertItem)
                    certToUse = ((CertItem)cmbCerts.SelectedItem).Cert;

                var res = Program.SignAndRegisterPdf(pdfFilePath, certToUse, txtFallbackName.Text, txtFallbackTax.Text, cfg);
                Log("ASSINADO COM SUCESSO! Código: " + res["verify_code"]);
                Log("PDF Assinado: " + res["signed_pdf"]);
                Log("Manifesto PDF: " + res["manifest_pdf"]);
                Log("Pacote PKCS#7 (.p7s): " + res["p7s_file"]);
                Log("URL Verificação: " + res["verify_url"]);

                // The verification page opens in the default browser only if the user answers Yes.
                if (MessageBox.Show("Documento assinado!\nCódigo: " + res["verify_code"] + "\n\nDeseja abrir o comprovante online de verificação?", "LorbeVik Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(res["verify_url"]) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("ERRO: " + ex.Message);
                MessageBox.Show("Erro ao assinar: " + ex.Message, "LorbeVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
