using System.Resources;

namespace BootstrapperUX.Models
{
    /// <summary>
    /// Outcome of an install, and the localized strings that report it
    /// </summary>
    public class InstallBundle
    {
        /// <summary>
        /// The base name must match the embedded resource's name, so it stays "MelsaLiaUX.Strings"
        /// though this class is in BootstrapperUX. GetString gives null for an id that is not
        /// there.
        /// </summary>
        private static readonly ResourceManager m_strings = new ResourceManager("MelsaLiaUX.Strings", typeof(InstallBundle).Assembly);

        /// <summary>
        /// InstallBundleResult
        /// </summary>
        public enum InstallBundleResult
        {
            /// <summary>
            /// Nothing went wrong
            /// </summary>
            SUCCESS,
            /// <summary>
            /// The install must not go on
            /// </summary>
            ERROR,
            /// <summary>
            /// Planning failed
            /// </summary>
            FAILED
        }

        /// <summary>
        /// Result
        /// </summary>
        public InstallBundleResult Result { get; set; }

        /// <summary>
        /// Exit code of the bundle
        /// </summary>
        public ReturnCode ReturnCode { get; set; }

        /// <summary>
        /// Message logged before quitting
        /// </summary>
        public string ResultMessage { get; set; }

        /// <summary>
        /// Returns the string of the given id from Strings.resx
        /// </summary>
        public string GetLocalizedString(string id) => m_strings.GetString(id);
    }
}
