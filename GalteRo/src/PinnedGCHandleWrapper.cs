/*
 * Pins an object for as long as the wrapper lives and exposes its address through Pointer or an
 * implicit conversion to IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace GalteRo
{
    class PinnedGCHandleWrapper : IDisposable
    {
        GCHandle m_handle;

        public PinnedGCHandleWrapper(object obj)
        {
            m_handle = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }

        ~PinnedGCHandleWrapper()
        {
            this.Dispose();
        }

        /// <summary>
        /// The IsAllocated check lets both Dispose and the finalizer run without freeing the handle
        /// twice.
        /// </summary>
        public void Dispose()
        {
            if (m_handle.IsAllocated)
                m_handle.Free();
        }

        public IntPtr Pointer
        {
            get
            {
                return m_handle.AddrOfPinnedObject();
            }
        }

        public static implicit operator IntPtr(PinnedGCHandleWrapper handle)
        {
            return handle.Pointer;
        }
    }
}
