/*
 * Declares managed layouts that mirror Windows CryptoAPI structures for passing to and reading
 * from native calls. They cover data blobs, algorithm identifiers, extensions, name parts and CRL
 * context and info, plus enums for encoding types and store add dispositions. Arrays are described
 * by a count field beside an IntPtr to the first element, so callers must walk that memory
 * themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLLATRA.TslTool
{
    public struct CRYPTOAPI_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    internal enum CertEncoding
    {
        X509_ASN_ENCODING = 1,
        PKCS7_ASN_ENCODING = 1048576,
        /// <summary>
        /// Combines both encoding flags with bitwise OR, 1 | 1048576 = 1048577, so one value
        /// requests X509 and PKCS7 encoding at once.
        /// </summary>
        ANY = X509_ASN_ENCODING | PKCS7_ASN_ENCODING
    } ;

    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pszObjId;
        public CRYPTOAPI_BLOB Parameters;
    }

    internal struct CERT_EXTENSION
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pszObjId;
        public int fCritical;
        public CRYPTOAPI_BLOB Value;
    }

    internal struct CERT_EXTENSIONS
    {
        public uint cExtension;
        public IntPtr rgExtension;
    }

    internal struct CERT_NAME_INFO
    {
        public uint cRDN;
        public IntPtr rgRDN;
    }

    internal struct CERT_RDN
    {
        public uint cRDNAttr;
        public IntPtr rgRDNAttr;
    }

    internal struct CERT_RDN_ATTR
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pszObjId;
        public uint dwValueType;
        public CRYPT_ATTR_BLOB Value;
    }

    internal struct CRYPT_ATTR_BLOB
    {
        public uint cbData;
        /// <summary>
        /// Marshaled as a null-terminated UTF-16 string rather than raw bytes, while cbData still
        /// holds the byte count.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public int dwLowDateTime;
        public int dwHighDateTime;
    }

    public struct CRL_INFO
    {
        public Int32 dwVersion;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPTOAPI_BLOB Issuer;
        /// <summary>
        /// A single 64-bit long takes the place of a FILETIME's two 32-bit halves, keeping the same
        /// eight-byte size.
        /// </summary>
        public long ThisUpdate;
        public long NextUpdate;
        public Int32 cCRLEntry;
        /// <summary>
        /// Points to cCRLEntry entries laid out back to back in native memory.
        /// </summary>
        public IntPtr rgCRLEntry;
        public Int32 cExtension;
        public IntPtr rgExtension;
    }

    internal struct CRL_CONTEXT
    {
        public Int32 dwCertEncodingType;
        public IntPtr pbCrlEncoded;
        public Int32 cbCrlEncoded;
        /// <summary>
        /// Points to a CRL_INFO, which can be read with Marshal.PtrToStructure.
        /// </summary>
        public IntPtr pCrlInfo;
        public IntPtr hCertStore;
    }

    internal enum CrlAddDisposition : uint
    {
        CERT_STORE_ADD_NEW = 1,
        CERT_STORE_ADD_USE_EXISTING = 2,
        CERT_STORE_ADD_REPLACE_EXISTING = 3,
        CERT_STORE_ADD_ALWAYS = 4,
        CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES = 5,
        CERT_STORE_ADD_NEWER = 6,
        CERT_STORE_ADD_NEWER_INHERIT_PROPERTIES = 7,
    };
}
