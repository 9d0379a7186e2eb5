/*
 * Checks Program.Install and Program.Uninstall against the real per-user registry and install
 * folder. Install must copy the executable, set portal_url to the API address without its /api.php
 * path, and register the .pdf menu and open commands plus an OpenWithProgids entry. Uninstall must
 * remove the folder and all three entries. The settings file is saved first and then put back or
 * deleted.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace LorbeVik.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Registry keys under HKEY_CURRENT_USER that Install must create; each default value must
        /// be the quoted executable followed by the quoted %1 placeholder.
        /// </summary>
        private const string MenuCommand = @"Software\Classes\SystemFileAssociations\.pdf\shell\LorbeVik\command";
        private const string OpenCommand = @"Software\Classes\LorbeVik.PDF\shell\open\command";

        [Fact]
        public void InstallCopiesAndRegistersThenUninstallRemovesBoth()
        {
            string saved = File.Exists(Program.ConfigPath) ? File.ReadAllText(Program.ConfigPath) : null;
            string exe = Path.Combine(Program.InstallDir, "LorbeVik.exe");
            try
            {
                Program.Install("tok-inst", "http://127.0.0.1:9/api.php", true);
                Assert.True(File.Exists(exe));
                Assert.Equal("http://127.0.0.1:9", Program.LoadConfig().portal_url);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(MenuCommand))
                    Assert.Equal("\"" + exe + "\" \"%1\"", k.GetValue(""));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(OpenCommand))
                    Assert.Equal("\"" + exe + "\" \"%1\"", k.GetValue(""));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                    Assert.Contains("LorbeVik.PDF", k.GetValueNames());

                Program.Uninstall(true);
                Assert.False(Directory.Exists(Program.InstallDir));
                Assert.Null(Registry.CurrentUser.OpenSubKey(MenuCommand));
                Assert.Null(Registry.CurrentUser.OpenSubKey(OpenCommand));
                // The OpenWithProgids key itself must still exist after uninstall, since its value
                // names are read; only the LorbeVik.PDF value must be gone.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                    Assert.DoesNotContain("LorbeVik.PDF", k.GetValueNames());
            }
            finally
            {
                if (saved != null) File.WriteAllText(Program.ConfigPath, saved);
                else File.Delete(Program.ConfigPath);
            }
        }
    }
}
