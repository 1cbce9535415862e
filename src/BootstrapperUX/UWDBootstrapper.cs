/*
 * Runs a bundle through Burn's phases in order: Run builds the model, ties the detect, plan and
 * apply completion callbacks to one event, and after each engine call waits for that callback.
 * Planning follows only when the model's launch conditions pass, and apply only when planning
 * leaves Result at SUCCESS. Any message the model holds is then logged, and its ReturnCode becomes
 * the exit code.
 */
using System;
using System.Threading;
using BootstrapperUX.Models;
using CommonUtils.OsCommandLine;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstrapperUX
{
    /// <summary>
    /// Bootstrapper application that runs a bundle through its model
    /// </summary>
    public abstract class UWDBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Auto-reset, so each Set releases a single WaitOne; every engine call in Run is paired
        /// with exactly one wait.
        /// </summary>
        private readonly AutoResetEvent m_phaseComplete = new AutoResetEvent(false);

        /// <summary>
        /// The model of the bundle
        /// </summary>
        public UWDInstallBundle Model { get; protected set; }

        /// <summary>
        /// Creates the model
        /// </summary>
        protected virtual void InitializeModel(CommandLineParser cmdParser) => Model = new UWDInstallBundle(this, cmdParser);

        /// <summary>
        /// Detects, plans and applies the bundle, then quits with the model's ReturnCode
        /// </summary>
        protected override void Run()
        {
            Log.Engine = Engine;
#pragma warning disable CS0618 // GetCommandLineArgs() needs shell32
            InitializeModel(new CommandLineParser(Command.CommandLine));
#pragma warning restore CS0618
            // Detect's status is not checked; only plan and apply can mark the model failed.
            DetectComplete += (sender, e) => m_phaseComplete.Set();
            PlanComplete += (sender, e) => OnPhaseComplete(e.Status);
            ApplyComplete += (sender, e) => OnPhaseComplete(e.Status);

            Model.LoadConfiguration();
            Engine.Detect();
            m_phaseComplete.WaitOne();
            if (Model.EvaluateLaunchConditions())
            {
                Engine.Plan(Command.Action);
                m_phaseComplete.WaitOne();
                if (Model.Result == InstallBundle.InstallBundleResult.SUCCESS)
                {
                    Engine.Apply(IntPtr.Zero);
                    m_phaseComplete.WaitOne();
                }
            }

            if (!string.IsNullOrEmpty(Model.ResultMessage))
            {
                Log.Message(Model.ResultMessage);
            }
            Engine.Quit((int)Model.ReturnCode);
        }

        private void OnPhaseComplete(int status)
        {
            // Burn reports failure as a negative HRESULT; status 0 leaves Result and ReturnCode as
            // they were.
            if (status < 0)
            {
                Model.Result = InstallBundle.InstallBundleResult.FAILED;
                Model.ReturnCode = ReturnCode.ERROR;
            }
            m_phaseComplete.Set();
        }
    }
}
