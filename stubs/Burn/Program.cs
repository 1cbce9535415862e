// Stand-in for WiX's Burn engine (Windows only): hosts a managed BA and executes nothing.
// Burn.exe BA_FOLDER PACKAGE[,PACKAGE...] [Name=Value]... [switch]...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    /// <summary>
    /// The engine the BA talks to
    /// </summary>
    internal class Engine : MarshalByRefObject, IBootstrapperEngine
    {
        private readonly SortedDictionary<string, string> m_variables = new SortedDictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> m_plan = new List<string>();
        private readonly ManualResetEvent m_quit = new ManualResetEvent(false);
        private string[] m_packages;
        private IBootstrapperApplication m_application;
        private int m_exitCode;

        public static int Main(string[] args)
        {
            Engine engine = new Engine { m_packages = args[1].Split(',') };
            List<string> commandLine = new List<string>();
            foreach (string arg in args.Skip(2))
            {
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    engine.m_variables[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                }
                else
                {
                    commandLine.Add(arg.Contains(' ') ? $"\"{arg}\"" : arg);
                }
            }

            string baFolder = System.IO.Path.GetFullPath(args[0]);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = baFolder, ConfigurationFile = System.IO.Path.Combine(baFolder, "BootstrapperCore.config") };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            BootstrapperApplicationFactory factory = (BootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap("BootstrapperCore", typeof(BootstrapperApplicationFactory).FullName);
            object command = new Command();
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            // In this stub the action is always Install, whatever the arguments; real Burn takes
            // it from its command line.
            typeof(Command).GetField("action", field).SetValue(command, LaunchAction.Install);
            typeof(Command).GetField("wzCommandLine", field).SetValue(command, string.Join(" ", commandLine));
            Command cmd = (Command)command;
            engine.m_application = factory.Create(engine, ref cmd);
            engine.m_application.OnStartup();
            engine.m_quit.WaitOne();

            foreach (KeyValuePair<string, string> variable in engine.m_variables)
            {
                Console.WriteLine($"{variable.Key}={variable.Value}");
            }
            Console.WriteLine($"exit code {engine.m_exitCode}");
            return engine.m_exitCode;
        }

        /// <summary>
        /// This stub reports only an installed flag, read from WixBundleInstalled=1, and always
        /// status 0; real Burn detects each package too.
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
            m_variables.TryGetValue("WixBundleInstalled", out string installed);
            m_application.OnDetectBegin(installed == "1", m_packages.Length);
            m_application.OnDetectComplete(0);
        }

        public void Plan(LaunchAction action)
        {
            foreach (string package in m_packages)
            {
                // Every package is requested Present whatever the action, unlike Burn, which
                // derives the request from action and detected state.
                RequestState state = RequestState.Present;
                m_application.OnPlanPackageBegin(package, ref state);
                m_plan.Add($"package {package}: {state}");
            }
            m_application.OnPlanComplete(0);
        }

        /// <summary>
        /// No package runs here; the plan is printed and success is always reported.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            m_plan.ForEach(Console.WriteLine);
            m_application.OnApplyComplete(0, ApplyRestart.None);
        }

        public void Quit(int dwExitCode)
        {
            m_exitCode = dwExitCode;
            m_quit.Set();
        }

        /// <summary>
        /// The level is ignored and every message goes to the console.
        /// </summary>
        public void Log(LogLevel level, string wzMessage) => Console.WriteLine(wzMessage);

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!m_variables.TryGetValue(wzVariable, out string value))
            {
                return unchecked((int)0x80070490); // E_NOTFOUND
            }
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return unchecked((int)0x800700EA); // E_MOREDATA
            }
            Marshal.Copy((value + '\0').ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue) => m_variables[wzVariable] = Marshal.PtrToStringUni(wzValue);

        public void CloseSplashScreen() => throw new NotSupportedException();
        public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
        public void GetPackageCount(out int pcPackages) => throw new NotSupportedException();
        public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotSupportedException();
        public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotSupportedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotSupportedException();
        public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotSupportedException();
        public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotSupportedException();
    }
}
