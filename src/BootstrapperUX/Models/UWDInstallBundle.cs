using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BootstrapperUX.Models.InstallerHandlers;
using CommonUtils.OsCommandLine;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstrapperUX.Models
{
    /// <summary>
    /// The model of a bundle driven by Burn
    /// </summary>
    public class UWDInstallBundle : InstallBundle
    {
        /// <summary>
        /// Handlers of Burn's events; "InstallPlan" plans the packages
        /// </summary>
        protected Dictionary<string, InstallPlan> m_installEventHandlers = new Dictionary<string, InstallPlan>();

        private readonly UWDBootstrapper m_bootstrapper;

        /// <summary>
        /// Constructor
        /// </summary>
        public UWDInstallBundle(UWDBootstrapper bootstrapper, CommandLineParser cmdParser)
        {
            m_bootstrapper = bootstrapper;
            // True for /f or -f, in any letter case.
            FCode = cmdParser.HasSwitch("f");
            // The PlanPackageBegin handler looks this key up at each event, not here. A subclass
            // may replace the entry after construction and the replacement is used.
            m_installEventHandlers["InstallPlan"] = new InstallPlan(this);
            // IsInstalled reads false until Engine.Detect raises DetectBegin.
            bootstrapper.DetectBegin += (sender, e) => IsInstalled = e.Installed;
            bootstrapper.PlanPackageBegin += (sender, e) => m_installEventHandlers["InstallPlan"].OnPlanPackageBegin(e);
        }

        /// <summary>
        /// Burn's engine
        /// </summary>
        public Engine Engine => m_bootstrapper.Engine;

        /// <summary>
        /// Paths of the BA payloads
        /// </summary>
        public BundlePaths BundlePaths { get; } = new BundlePaths();

        /// <summary>
        /// Settings read by LoadConfiguration
        /// </summary>
        public BundleSettings BundleSettings { get; private set; }

        /// <summary>
        /// Whether Burn detected the bundle as installed
        /// </summary>
        public bool IsInstalled { get; private set; }

        /// <summary>
        /// Whether the command line has the switch /f
        /// </summary>
        public bool FCode { get; }

        /// <summary>
        /// The bundle version
        /// </summary>
        public string Version => Engine.StringVariables["WixBundleVersion"];

        /// <summary>
        /// The bundle
        /// </summary>
        public BundleInfo Bundle => new BundleInfo { DisplayName = Engine.StringVariables["WixBundleName"] };

        /// <summary>
        /// Reads the bundle settings
        /// </summary>
        public virtual void LoadConfiguration()
        {
            // Throws when BundleSettings.xml is not in the BA folder. Run calls this before
            // Detect.
            using (FileStream stream = File.OpenRead(Path.Combine(BundlePaths.StartupPath, "BundleSettings.xml")))
            {
                // The root must be <BundleSettings> with no namespace. An empty
                // <PreInstallHookDLL/> gives an empty string, and a missing one leaves the
                // property null.
                BundleSettings = (BundleSettings)new XmlSerializer(typeof(BundleSettings)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Whether the install may go on
        /// </summary>
        public virtual bool EvaluateLaunchConditions() => Result != InstallBundleResult.ERROR;

        /// <summary>
        /// Properties of the bundle, read from Burn's variables
        /// </summary>
        public class BundleInfo
        {
            /// <summary>
            /// The bundle name
            /// </summary>
            public string DisplayName;
        }
    }
}
