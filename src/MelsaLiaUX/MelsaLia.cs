using TorsaZo.Models;
using CommonUtils.OsCommandLine;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using BootstrapperUX;

[assembly: BootstrapperApplication(typeof(TorsaZo.MelsaLia))]

namespace TorsaZo
{
    /// <summary>
    /// BootstrapperApplication class for custom WPF UX
    /// </summary>
    public class MelsaLia : UWDBootstrapper
    {
        /// <summary>
        /// Method to initialize the UWDInstallBundle
        /// </summary>
        /// <param name="cmdParser"></param>
        protected override void InitializeModel(CommandLineParser cmdParser)
        {
            // Supplies the Torritix model, so its install plan, launch checks and MUP parsing are
            // used.
            base.Model = new TorritixUWDInstallBundle(this, cmdParser);
        }
    }
}
