using System;
using System.Runtime.InteropServices;

namespace Torritix_CommonUtils
{
    /// <summary>
    /// kernel32 functions
    /// </summary>
    public static class Win32Api
    {
        /// <summary>
        /// Loads a DLL; IntPtr.Zero when it fails
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Address of an exported function; IntPtr.Zero when there is none
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Frees a DLL loaded by LoadLibrary
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
