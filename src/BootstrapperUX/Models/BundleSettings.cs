namespace BootstrapperUX.Models
{
    /// <summary>
    /// Settings of the bundle, read from BundleSettings.xml
    /// </summary>
    public class BundleSettings
    {
        /// <summary>
        /// The OEM pre-install hook DLL, relative to the BA folder; empty for none
        /// </summary>
        public string PreInstallHookDLL { get; set; }
    }
}
