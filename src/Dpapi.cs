/*
 * Wraps the Windows DPAPI calls in crypt32.dll so token bytes can be protected and unprotected for
 * the current user. Protect and Unprotect both go through Run. Run copies the input into unmanaged
 * memory, calls the matching API, copies the result back into a managed array and frees both
 * buffers. A failed call throws with the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>User-scoped DPAPI: only the current Windows user can read the token.</summary>
    internal static class Dpapi
    {
        /// <summary>
        /// Matches the native DATA_BLOB layout: a byte count followed by a pointer to the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DataBlob { public int cbData; public IntPtr pbData; }

        /// <summary>
        /// With this flag DPAPI fails instead of showing a prompt.
        /// </summary>
        const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
                                            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
                                              IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[] Protect(byte[] data)   { return Run(data, true); }
        public static byte[] Unprotect(byte[] data) { return Run(data, false); }

        static byte[] Run(byte[] data, bool protect)
        {
            // At least one byte is allocated, so an empty array still gets a valid pointer while
            // cbData stays 0.
            var input = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            var output = new DataBlob();
            int flags = CRYPTPROTECT_UI_FORBIDDEN;
            try
            {
                Marshal.Copy(data, 0, input.pbData, data.Length);
                bool ok = protect
                    ? CryptProtectData(ref input, "MibeVo Bridge", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, ref output);
                // LoadToken catches this exception and returns null.
                if (!ok) throw new InvalidOperationException("DPAPI failed: error " + Marshal.GetLastWin32Error());
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(input.pbData);
                // DPAPI allocates the output buffer, and it is released with LocalFree. pbData
                // stays zero if the call produced no output.
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }
    }
}
