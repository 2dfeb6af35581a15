/*
 * Owns an unmanaged block from Marshal.AllocHGlobal and frees it with FreeHGlobal on dispose or
 * finalization. The explicit IntPtr cast returns the raw pointer without adding a reference, so
 * the pointer is valid only while this handle stays undisposed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Блок памяти, выделенный Marshal.AllocHGlobal
    /// </summary>
    internal sealed class HGlobalSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public HGlobalSafeHandle(int size)
            : base(true)
        {
            SetHandle(Marshal.AllocHGlobal(size));
        }

        public static explicit operator IntPtr(HGlobalSafeHandle safeHandle)
        {
            return safeHandle.DangerousGetHandle();
        }

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
