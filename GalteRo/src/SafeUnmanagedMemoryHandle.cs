/*
 * Owns a block from Marshal.AllocHGlobal and frees it with FreeHGlobal when the SafeHandle is
 * released. StructToPtr copies a structure into a new block, and AllocMem returns an uninitialized
 * block of size bytes.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace GalteRo
{
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
    sealed class SafeUnmanagedMemoryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal SafeUnmanagedMemoryHandle()
            : base(true)
        {
        }

        internal SafeUnmanagedMemoryHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            base.SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Zeroing the field after freeing means a second call finds nothing to free and returns
        /// false.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (handle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(handle);
                handle = IntPtr.Zero;
                return true;
            }

            return false;
        }

        public static SafeUnmanagedMemoryHandle StructToPtr(object obj)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(obj));
            // false, because the fresh block holds no earlier structure whose fields would need
            // destroying.
            Marshal.StructureToPtr(obj, ptr, false);

            return new SafeUnmanagedMemoryHandle(ptr, true);
        }

        public static SafeUnmanagedMemoryHandle AllocMem(int size)
        {
            IntPtr ptr = Marshal.AllocHGlobal(size);

            return new SafeUnmanagedMemoryHandle(ptr, true);
        }
    }
}
