/*
 * Declares P/Invoke entry points into crypt32.dll for creating, freeing, duplicating, enumerating,
 * adding and deleting CRL contexts in a certificate store, for duplicating and deleting
 * certificate contexts, and for decoding encoded structures. Some signatures take
 * SafeCrlContextHandle and others raw IntPtr, so callers must free the raw contexts themselves.
 * SetLastError lets callers read Marshal.GetLastWin32Error after a false or zero result.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Функции crypt32.dll
    /// </summary>
    internal static class NativeCryptography
    {
        /// <summary>
        /// Returns IntPtr.Zero when the bytes cannot be decoded; a non-zero context must later go
        /// to CertFreeCRLContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertCreateCRLContext(uint dwCertEncodingType, byte[] pbCrlEncoded, int cbCrlEncoded);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertFreeCRLContext(IntPtr pCrlContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern SafeCrlContextHandle CertDuplicateCRLContext(SafeCrlContextHandle pCrlContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertAddCRLContextToStore(IntPtr hCertStore, SafeCrlContextHandle pCrlContext, uint dwAddDisposition, IntPtr ppStoreContext);

        /// <summary>
        /// Passing IntPtr.Zero starts the walk and passing the previous context moves on and frees
        /// it; IntPtr.Zero comes back after the last CRL.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertEnumCRLsInStore(IntPtr hCertStore, IntPtr pPrevCrlContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertDeleteCRLFromStore(SafeCrlContextHandle pCrlContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertDeleteCertificateFromStore(IntPtr pCertContext);

        /// <summary>
        /// pcbStructInfo is in and out: the buffer size on entry, the bytes needed or written on
        /// return; with pvStructInfo zero it only reports the size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptDecodeObject(uint dwCertEncodingType, uint lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbStructInfo);
    }
}
