/*
 * Exercises the bootstrapper end to end. Each test lays out a fresh temporary BA folder holding
 * the built assemblies, a placeholder hook.dll, a BundleSettings.xml naming the hook and a mup.xml
 * naming a registry key. It then runs Burn.exe under mono with two packages and checks the console
 * output. That output holds the planned packages, every variable at quit and the exit code, with
 * the temporary folder path replaced by BA.
 */
using System;
using System.Diagnostics;
using System.IO;
using BootstrapperUX.Models;
using Xunit;

namespace MelsaLiaUX.Tests
{
    /// <summary>
    /// Runs the BA through the Burn stand-in, on a BA folder laid out from the build output
    /// </summary>
    public class BundleTests
    {
        private const string Acme = @"HKEY_LOCAL_MACHINE\SOFTWARE\Acme\Widget\";
        /// <summary>
        /// The leading space lets this be appended to other arguments; because it contains '=',
        /// Burn.exe stores it as a variable rather than a switch.
        /// </summary>
        private const string Version = " WixBundleVersion=2.3.4";

        private static string Run(string key, string arguments, string hook = "")
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            string baFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(baFolder);
            foreach (string file in new[] { "MelsaLiaUX.dll", "BootstrapperCore.dll", "BootstrapperCore.config" })
            {
                File.Copy(Path.Combine(output, file), Path.Combine(baFolder, file));
            }
            // Two bytes are enough for hook.dll to exist; naming it gives exit code 1603 unless
            // WixBundleInstalled=1 is passed.
            File.WriteAllText(Path.Combine(baFolder, "hook.dll"), "MZ");
            File.WriteAllText(Path.Combine(baFolder, "BundleSettings.xml"), $"<BundleSettings><PreInstallHookDLL>{hook}</PreInstallHookDLL></BundleSettings>");
            // A null key writes an unclosed root element, so mup.xml is malformed; the first error
            // case expects 1603 from that.
            File.WriteAllText(Path.Combine(baFolder, "mup.xml"), key == null ? "<MUPDefinition>" :
                "<MUPDefinition xmlns=\"http://schemas.torritix.com/openmanage/cm/2/0/mupdefinition.xsd\"><inventorymetadata><fullpackageidentifier><registrykeys>" +
                $"<registrykey><name>{key}</name><displayName>{Acme}ProductName</displayName></registrykey></registrykeys></fullpackageidentifier></inventorymetadata></MUPDefinition>");
            // The quoted "WixBundleName=Acme Widget" stays one argument, so the name keeps its
            // space; Pre_Install_InstallCommand starts out as /quiet.
            Process burn = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(output, "Burn.exe")}\" \"{baFolder}\" Pre_Install,TorritixRegistryManager \"WixBundleName=Acme Widget\" Pre_Install_InstallCommand=/quiet {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadToEnd returns only once Burn.exe closes its output, so the folder is deleted
            // after the process is done with it.
            string log = burn.StandardOutput.ReadToEnd();
            Directory.Delete(baFolder, true);
            // This keeps the assertions independent of the random folder name, for example giving
            // BA/mup.xml.
            return log.Replace(baFolder, "BA");
        }

        [Fact]
        public void StartPlansAndAppliesBothPackages()
        {
            string log = Run(Acme + "InstalledVersion", Version);

            Assert.Contains("package Pre_Install: Present\npackage TorritixRegistryManager: Present\n", log);
            // The expectation is that -a and the MUP path are appended to the /quiet value that
            // was passed in.
            Assert.Contains("Pre_Install_InstallCommand=/quiet -a \"BA/mup.xml\"\n", log);
            Assert.Contains("TorritixDisplayName=ProductName\nTorritixDisplayNameValue=Acme Widget\nTorritixName=InstalledVersion\nTorritixNameValue=2.3.4\nTorritixRegKey=SOFTWARE\\Acme\\Widget\n", log);
            Assert.EndsWith("exit code 0\n", log);
        }

        [Theory]
        [InlineData(null, Version, "")]
        [InlineData(Acme + "InstalledVersion", Version, "hook.dll")]
        [InlineData(Acme + "InstalledVersion", "", "")]
        public void ErrorStopsTheInstallWith1603(string key, string arguments, string hook)
        {
            string log = Run(key, arguments, hook);

            // The expected text is looked up through the same resources the BA uses, so the
            // assertion follows the localized string.
            Assert.Contains(new InstallBundle().GetLocalizedString("Error_1603"), log);
            // Plan lines are printed only by Apply, so their absence shows that no install was
            // applied.
            Assert.DoesNotContain("package ", log);
            Assert.EndsWith("exit code 1603\n", log);
        }

        [Fact]
        public void HookIsNotRunWhenInstalled()
        {
            string log = Run(Acme + "InstalledVersion", Version + " WixBundleInstalled=1", "hook.dll");

            Assert.EndsWith("exit code 0\n", log);
        }

        [Fact]
        public void KeyOutsideLocalMachineIsLoggedAndSkipped()
        {
            string log = Run(@"HKEY_CURRENT_USER\SOFTWARE\Acme\Version", Version);

            Assert.Contains(@"ERROR: Registry key 'Name' (""HKEY_CURRENT_USER\SOFTWARE\Acme\Version""", log);
            // (?m) anchors ^ at each line, so no variable whose name starts with Torritix may
            // appear.
            Assert.DoesNotMatch("(?m)^Torritix", log);
            Assert.EndsWith("exit code 0\n", log);
        }
    }
}
