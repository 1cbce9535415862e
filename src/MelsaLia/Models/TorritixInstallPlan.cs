/*
 * Extends the base install plan so that two packages set extra engine variables while they are
 * planned. For "Pre_Install" it appends the MUP file path to that package's install command
 * variable. For the registry-manager package it turns the registry keys parsed from the MUP file
 * into five string variables: a key path, two value names and their data. Any exception in that
 * conversion marks the bundle failed with the Error_1603 message instead of propagating.
 */
namespace MelsaLia.Models
{
    using System;
    using BootstrapperUX.Models;
    using BootstrapperUX.Models.InstallerHandlers;
    using TorsaZo.Models;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using static BootstrapperUX.Models.InstallBundle;

    /// <summary>
    /// TorritixInstallPlan Class
    /// </summary>
    public class TorritixInstallPlan : InstallPlan
    {
        /// <summary>
        /// TORRITIX_REG_KEY
        /// </summary>
        public const string TORRITIX_REG_KEY = "TorritixRegKey";
        /// <summary>
        /// TORRITIX_NAME
        /// </summary>
        public const string TORRITIX_NAME = "TorritixName";
        /// <summary>
        /// TORRITIX_NAME_VALUE
        /// </summary>
        public const string TORRITIX_NAME_VALUE = "TorritixNameValue";
        /// <summary>
        /// TORRITIX_DISPLAYNAME
        /// </summary>
        public const string TORRITIX_DISPLAYNAME = "TorritixDisplayName";
        /// <summary>
        /// TORRITIX_DISPLAYNAME_VALUE
        /// </summary>
        public const string TORRITIX_DISPLAYNAME_VALUE = "TorritixDisplayNameValue";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model"></param>
        public TorritixInstallPlan(UWDInstallBundle model) : base(model)
        {
        }

        /// <summary>
        /// PlanPackage Override
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="requestState"></param>
        /// <returns></returns>
        protected override RequestState PlanPackage(string packageId, RequestState requestState)
        {
            // All branches return the base planning result unchanged, so this override only adds
            // side effects on engine variables.
            RequestState packageRequestState = base.PlanPackage(packageId, requestState);

            if (packageId == "Pre_Install")
            {
                // For example, with MupPath C:\pkg\a.xml the variable "Pre_Install_InstallCommand"
                // gains the suffix -a "C:\pkg\a.xml". The quotes keep a path with spaces as a
                // single argument.
                m_model.Engine.StringVariables[$"{packageId}_InstallCommand"] += $" -a \"{m_model.BundlePaths.MupPath}\"";

                return packageRequestState;
            }

            // Must be called after the Engine has been loaded because of the GetLocalizedString call below.
            if (packageId == TorritixUWDInstallBundle.TORRITIX_REGISTRY_MANAGER_PACKAGE)
            {
                this.PlanTorritixRegistryManager();
            }

            return packageRequestState;
        }

        private void PlanTorritixRegistryManager()
        {
            try
            {
                // The cast succeeds because TorritixUWDInstallBundle registers this plan with
                // itself. If MupSettings is still null, the exception is caught below and fails
                // the bundle.
                foreach (MupRegistryKey r in (m_model as TorritixUWDInstallBundle).MupSettings.MupRegistryKeys)
                {
                    // This is a substring test, not a prefix test. The first key that fails it
                    // ends the loop through break, which only logs, and variables written for
                    // earlier keys stay set. A null Name throws and ends up in the catch.
                    if (!r.Name.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        Log.Error($"Registry key 'Name' (\"{r.Name}\" doesn't contain HKEY_LOCAL_MACHINE");
                        break;
                    }

                    if (!r.DisplayName.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        Log.Error($"Registry key 'DisplayName' (\"{r.DisplayName}\" doesn't contain HKEY_LOCAL_MACHINE");
                        break;
                    }

                    // Trailing backslashes are removed so that the last path segment is a name
                    // rather than an empty string.
                    r.Name = r.Name.TrimEnd('\\');
                    r.DisplayName = r.DisplayName.TrimEnd('\\');

                    string registrykeyFullPath = r.Name.Replace("HKEY_LOCAL_MACHINE\\", "");
                    // For example, Name HKEY_LOCAL_MACHINE\SOFTWARE\A\B\ is trimmed to end at B,
                    // giving full path SOFTWARE\A\B, key path SOFTWARE\A and name B. If no
                    // backslash remains after the hive is removed, LastIndexOf gives -1, Math.Max
                    // makes it 0 and the key path is empty.
                    string registrykeyPath = registrykeyFullPath.Substring(0, Math.Max(registrykeyFullPath.LastIndexOf('\\'), 0));
                    string registrykeyname = r.Name.Substring(r.Name.LastIndexOf('\\') + 1);
                    // Only the last segment of DisplayName is used, so the key path always comes
                    // from Name.
                    string registrykeydisplayname = r.DisplayName.Substring(r.DisplayName.LastIndexOf('\\') + 1);

                    // Each iteration writes the same five variables, so with several keys the
                    // values of the last key processed remain.
                    this.m_model.Engine.StringVariables[TORRITIX_REG_KEY] = registrykeyPath;
                    this.m_model.Engine.StringVariables[TORRITIX_NAME] = registrykeyname;
                    // The named value gets the bundle version as its data, and the display-name
                    // value gets the bundle's display name.
                    this.m_model.Engine.StringVariables[TORRITIX_NAME_VALUE] = this.m_model.Version;
                    this.m_model.Engine.StringVariables[TORRITIX_DISPLAYNAME] = registrykeydisplayname;
                    this.m_model.Engine.StringVariables[TORRITIX_DISPLAYNAME_VALUE] = this.m_model.Bundle.DisplayName;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // All three result fields are set so that the failure shows in the outcome, the
                // message and the exit code.
                m_model.Result = InstallBundleResult.FAILED;
                m_model.ResultMessage = m_model.GetLocalizedString("Error_1603");
                m_model.ReturnCode = ReturnCode.ERROR;
            }
        }
    }
}
