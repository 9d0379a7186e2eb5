/*
 * Opens MainForm on a four-page PDF and pumps messages until the stub's doc_meta reply fills the
 * labels, then checks name, page count, hash and title. The file is then overwritten and Salvar is
 * clicked; the original bytes must come back, so saving writes what the studio returned, not what
 * is on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LorbeVik.Tests
{
    /// <summary>The main window as Program.Main builds it, with the WebView2 stand-in as its studio (needs a display: Xvfb).</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Reads a private instance field by reflection; a wrong name makes GetField return null,
        /// so GetValue throws.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// The stub's replies arrive through BeginInvoke, so they only run while this loop pumps
        /// the message queue; the test fails after 20 seconds without done becoming true.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void PdfGivenAtStartReachesTheStudioAndSaveWritesItBack()
        {
            string pdf = TestSupport.MakePdf(TestSupport.NewTempDir(), "inicial.pdf", 4);
            byte[] original = File.ReadAllBytes(pdf);
            using (MainForm form = new MainForm(pdf))
            {
                form.Show();
                Label meta = Field<Label>(form, "lblDocMeta");
                PumpUntil(() => meta.Text.Contains("pág(s)"));
                Assert.StartsWith("inicial.pdf | ", meta.Text);
                Assert.Contains("| 4 pág(s)", meta.Text);
                Assert.Equal("SHA-256: " + Program.ComputeSha256(pdf), Field<Label>(form, "lblSha").Text);
                Assert.StartsWith("inicial.pdf", form.Text);

                File.WriteAllText(pdf, "alterado no disco");
                ToolStripMenuItem file = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
                file.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Salvar").PerformClick();
                PumpUntil(() => File.ReadAllBytes(pdf).Length == original.Length);
                Assert.Equal(original, File.ReadAllBytes(pdf));
            }
        }
    }
}
