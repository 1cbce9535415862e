/*
 * Checks the Authenticode signature embedded in a file by calling WinVerifyTrust with the generic
 * verify action. The path is marshalled into an unmanaged WINTRUST_FILE_INFO block, and a
 * WINTRUST_DATA points at that block with no UI. The raw result is returned, so callers compare it
 * with Success and treat any other value as a failure HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix_CommonUtils.Security
{
    /// <summary>
    /// Result of WinVerifyTrust; any other value is a failure HRESULT
    /// </summary>
    public enum WinVerifyTrustResult
    {
        /// <summary>
        /// The signature is valid and trusted
        /// </summary>
        Success = 0
    }

    /// <summary>
    /// Authenticode verification through wintrust.dll
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The Unicode char set makes the path marshal as a wide-string pointer, which is the
        /// LPCWSTR the native struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order mirrors the native WINTRUST_DATA, and pFile holds the file member of its
        /// union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the GUID by pointer, as the native signature requires.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Verifies the Authenticode signature embedded in a file
        /// </summary>
        public static WinVerifyTrustResult VerifyEmbeddedSignature(string filePath)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, // WTD_UI_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = pFile
                };
                // Revocation checks and dwStateAction stay 0 (none and ignore), so no state handle
                // is left to close afterwards.
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
            }
            finally
            {
                // Frees the unmanaged copy of the path that StructureToPtr allocated; this must
                // run before FreeHGlobal, which releases only the struct block.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
