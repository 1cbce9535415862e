using System.IO;

namespace BootstrapperUX.Models
{
    /// <summary>
    /// Paths of the BA payloads
    /// </summary>
    public class BundlePaths
    {
        /// <summary>
        /// The folder of the BA assembly, where Burn puts the BA payloads
        /// </summary>
        public string StartupPath => Path.GetDirectoryName(typeof(BundlePaths).Assembly.Location);

        /// <summary>
        /// The MUP definition
        /// </summary>
        public string MupPath => Path.Combine(StartupPath, "mup.xml");
    }
}
