/*
 * Copies the unmanaged bytes of a CRYPTOAPI_BLOB into a managed array, so the copy stays readable
 * after the native buffer is freed.
 */
using System.Runtime.InteropServices;

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Копия данных структуры CRYPTOAPI_BLOB
    /// </summary>
    internal class CryptoApiBlob
    {
        public CryptoApiBlob(CRYPTOAPI_BLOB blob)
        {
            pbData = new byte[blob.cbData];
            Marshal.Copy(blob.pbData, pbData, 0, blob.cbData);
        }

        public byte[] pbData { get; }
    }
}
