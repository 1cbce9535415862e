namespace BootstrapperUX.Models
{
    /// <summary>
    /// Exit codes of the bundle
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>
        /// SUCCESS
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// ERROR_INSTALL_FAILURE
        /// </summary>
        ERROR = 1603,
        /// <summary>
        /// ERROR_INSTALL_PACKAGE_REJECTED: the OEM pre-install hook refused the machine
        /// </summary>
        OEM_PRE_HOOK_ERROR = 1625
    }
}
