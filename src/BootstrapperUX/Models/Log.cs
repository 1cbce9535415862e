using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstrapperUX.Models
{
    /// <summary>
    /// Writes to Burn's log
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The engine whose log is written
        /// </summary>
        internal static Engine Engine { get; set; }

        /// <summary>
        /// Logs a message
        /// </summary>
        public static void Message(string message) => Engine.Log(LogLevel.Standard, message);

        /// <summary>
        /// Logs an error
        /// </summary>
        public static void Error(string message) => Engine.Log(LogLevel.Error, $"ERROR: {message}");

        /// <summary>
        /// Logs an exception
        /// </summary>
        public static void Error(Exception ex) => Error($"{ex.GetType().Name} (0x{ex.HResult:X8}): {ex.Message}");
    }
}
