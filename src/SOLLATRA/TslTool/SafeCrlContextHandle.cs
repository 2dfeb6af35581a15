/*
 * Wraps a native CRL context, either adopted from a pointer or created from a CRL file.
 * CertFreeCRLContext runs on dispose or finalization only when the handle owns the context.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Дескриптор PCCRL_CONTEXT
    /// </summary>
    internal sealed class SafeCrlContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private const uint encodingType = (uint)CertEncoding.ANY;

        public SafeCrlContextHandle()
            : base(true)
        {
        }

        public SafeCrlContextHandle(IntPtr handle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(handle);
        }

        public SafeCrlContextHandle(string crlFile, bool ownsHandle)
            : base(ownsHandle)
        {
            var data = File.ReadAllBytes(crlFile);
            var context = NativeCryptography.CertCreateCRLContext(encodingType, data, data.Length);
            // A zero pointer means creation failed. A Win32Exception built without arguments
            // reports the last Win32 error, and since no handle was set, nothing is freed.
            if (context == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            SetHandle(context);
        }

        protected override bool ReleaseHandle()
        {
            return NativeCryptography.CertFreeCRLContext(handle);
        }
    }
}
