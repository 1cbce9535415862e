using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstrapperUX.Models.InstallerHandlers
{
    /// <summary>
    /// Plans the packages of a bundle
    /// </summary>
    public class InstallPlan
    {
        /// <summary>
        /// The model that is planned
        /// </summary>
        protected UWDInstallBundle m_model;

        /// <summary>
        /// Constructor
        /// </summary>
        public InstallPlan(UWDInstallBundle model) => m_model = model;

        /// <summary>
        /// Burn passes the requested state in and plans whatever e.State holds on return, so
        /// overriding PlanPackage is how a subclass changes a package's plan.
        /// </summary>
        internal void OnPlanPackageBegin(PlanPackageBeginEventArgs e) => e.State = PlanPackage(e.PackageId, e.State);

        /// <summary>
        /// Returns the state a package is planned to
        /// </summary>
        /// <returns>the state as requested</returns>
        protected virtual RequestState PlanPackage(string packageId, RequestState requestState) => requestState;
    }
}
