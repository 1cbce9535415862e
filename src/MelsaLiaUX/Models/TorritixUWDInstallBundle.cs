/*
 * Specializes the install bundle in two ways around the engine. Configuration loading parses the
 * MUP file into MupSettings, which the custom install plan registered in the constructor reads
 * during planning. Launch-condition evaluation can first run an OEM pre-install hook: a DLL named
 * in the bundle settings and resolved next to the bootstrapper, whose embedded signature must
 * verify before it is loaded. Its exported ValidateMachine function is then called with the path
 * of iProData.ini and a log path derived from the bundle log. Each failure sets Result, ReturnCode
 * and a localized message and stops the launch.
 */
using BootstrapperUX;
using BootstrapperUX.Models;
using CommonUtils.OsCommandLine;
using MelsaLia.Models;
using Torritix_CommonUtils.Security;
using Torritix_CommonUtils;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorsaZo.Models
{
    /// <summary>
    /// TorritixUWDInstallBundle Class
    /// </summary>
    public class TorritixUWDInstallBundle : UWDInstallBundle
    {
        /// <summary>
        /// TORRITIX_REGISTRY_MANAGER_PACKAGE
        /// </summary>
        public const string TORRITIX_REGISTRY_MANAGER_PACKAGE = "TorritixRegistryManager";
        /// <summary>
        /// IPRODATA
        /// </summary>
        public const string IPRODATA = "iProData.ini";
        /// <summary>
        /// Null until LoadConfiguration runs, and read by TorritixInstallPlan when the
        /// registry-manager package is planned.
        /// </summary>
        public MupSettings MupSettings { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bootstrapper"></param>
        /// <param name="cmdParser"></param>
        public TorritixUWDInstallBundle(UWDBootstrapper bootstrapper, CommandLineParser cmdParser) : base(bootstrapper, cmdParser)
        {
           // Replaces the base "InstallPlan" handler so that planning goes through
           // TorritixInstallPlan, which casts its model back to this type.
           m_installEventHandlers["InstallPlan"] = new TorritixInstallPlan(this);
        }
        /// <summary>
        /// Performs signature check of the DLL shipped with the bootstrapper and
        /// if successful will validate machine during the PreInstall hook
        /// event.
        /// </summary>
        /// <returns></returns>
        private bool PreInstallHookValidation()
        {
            try
            {
                Log.Message($"{nameof(PreInstallHookValidation)}()");

                string phookdll = BundleSettings.PreInstallHookDLL;
                string iProData = IPRODATA;
                // The hook runs only when a DLL name is configured and the product is not
                // installed. Otherwise the method returns true with no checks.
                if ((phookdll != null && phookdll.Length > 0 && (!IsInstalled)))
                {
                    phookdll = phookdll.Trim();
                    iProData = iProData.Trim();
                    // If the setting already holds an absolute path, Path.Combine returns it
                    // unchanged instead of joining it to StartupPath.
                    phookdll = Path.Combine(BundlePaths.StartupPath, phookdll);
                    iProData = Path.Combine(BundlePaths.StartupPath, iProData);

                    Log.Message($"phookdll = {phookdll}");
                    Log.Message($"iProData = {iProData}");

                    if (!File.Exists(phookdll))
                    {
                        throw new Exception($"DLL \"{phookdll}\" doesn't exist");
                    }

                    Log.Message("Verifying PreInstallHook signature");
                    // The signature is checked before LoadLibrary because loading already runs the
                    // DLL's entry code. Any result other than Success aborts.
                    WinVerifyTrustResult result = WinTrust.VerifyEmbeddedSignature(phookdll);
                    if (result != WinVerifyTrustResult.Success)
                    {
                        throw new Exception($"Couldn't verify the signature of \"{phookdll}\", WinVerifyTrustResult = {result}");
                    }

                    Log.Message($"Loading DLL \"{phookdll}\"");
                    IntPtr pHookLib = Win32Api.LoadLibrary(phookdll);
                    if (pHookLib == IntPtr.Zero)
                    {
                        throw new Exception("Failed to load DLL");
                    }
                    Log.Message("DLL was loaded");

                    bool machineValidated = ValidateMachine(pHookLib, iProData);

                    // The library is freed right after the validation call returns, whatever that
                    // call decided.
                    Win32Api.FreeLibrary(pHookLib);

                    // A DLL that runs but rejects the machine gives OEM_PRE_HOOK_ERROR and
                    // Error_1625. This keeps it apart from the Error_1603 path below, which covers
                    // a missing file, a bad signature, a load failure and a missing export.
                    if (!machineValidated)
                    {
                        ReturnCode = BootstrapperUX.Models.ReturnCode.OEM_PRE_HOOK_ERROR;
                        ResultMessage = GetLocalizedString("Error_1625");
                        Log.Error($"Forcing ReturnCode to {ReturnCode} due to OEM DLL block.");
                        Result = InstallBundleResult.ERROR;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ReturnCode = ReturnCode.ERROR;
                ResultMessage = GetLocalizedString("Error_1603");
                Log.Error(ex);
                Result = InstallBundleResult.ERROR;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the machine validation.
        /// </summary>
        /// <param name="pHookLib"></param>
        /// <param name="iProData"></param>
        /// <returns></returns>
        private bool ValidateMachine(IntPtr pHookLib, string iProData)
        {
            Log.Message($"{nameof(ValidateMachine)}({pHookLib}, {iProData})");

            bool isMachineValidated = false;
            // A missing export throws, and PreInstallHookValidation turns that into the Error_1603
            // failure.
            IntPtr pValidateMachine = Win32Api.GetProcAddress(pHookLib, "ValidateMachine");
            if (pValidateMachine != IntPtr.Zero)
            {
                Log.Message("Validating machine...");
                uint brv;
                string logFile = Engine.StringVariables["WixBundleLog"];
                // For example, WixBundleLog C:\Temp\Setup.log gives
                // C:\Temp\Setup_PreInstallHook.log. A name with no dot just gets the suffix
                // appended.
                int ext_index = logFile.LastIndexOf(".");
                if (ext_index != -1)
                {
                    logFile = logFile.Substring(0, ext_index) + "_PreInstallHook.log";
                }
                else
                {
                    logFile += "_PreInstallHook.log";
                }
                PreInstallHook validateMachine = (PreInstallHook)Marshal.GetDelegateForFunctionPointer(
                                                     pValidateMachine, typeof(PreInstallHook));
                brv = validateMachine(iProData, logFile, ref isMachineValidated);

                Log.Message($"brv = {brv}");
                Log.Message($"isMachineValidated = {isMachineValidated}");

                // Both conditions must hold: a zero status together with a set flag. Any other
                // combination returns false.
                if (brv == 0 && isMachineValidated)
                {
                    return true;
                }
            }
            else
            {
                throw new Exception($"Failed to find ValidateMachine function, pValidateMachine = {pValidateMachine}");
            }

            return false;
        }

        public override bool EvaluateLaunchConditions()
        {

            // When FCode is set, the hook is skipped and only the base conditions apply. When the
            // hook fails, the base conditions are never evaluated.
            if (!FCode)
            {
                if (!PreInstallHookValidation())
                {
                    return false;
                }
            }

            return base.EvaluateLaunchConditions();
        }

        public override void LoadConfiguration()
        {
            base.LoadConfiguration();

            try
            {
                MupSettings = new MupSettings(this);
                // ParseMup has already set the localized message on failure, so only the result
                // and return code are set here.
                if (!MupSettings.ParseMup(BundlePaths.MupPath))
                {
                    Result = InstallBundleResult.ERROR;
                    ReturnCode = ReturnCode.ERROR;
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                ResultMessage = GetLocalizedString("Error_1603");
                Result = InstallBundleResult.ERROR;
                ReturnCode = ReturnCode.ERROR;
            }
        }

        /// <summary>
        /// Must match the DLL function: two UTF-16 string paths in, and the flag by reference,
        /// marshaled by default as a 4-byte Win32 BOOL. The uint status is treated as success only
        /// when it is 0.
        /// </summary>
        private delegate uint PreInstallHook([MarshalAs(UnmanagedType.LPWStr), In] string iProDataPath,
                                              [MarshalAs(UnmanagedType.LPWStr), In] string logFilePath,
                                               ref bool isMachineValidated);
    }
}
