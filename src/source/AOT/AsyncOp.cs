using System;
using System.Runtime.InteropServices;

namespace UnityAOT
{
    /// <summary>
    /// The handle logic every async op shares: the op is kept alive behind the IntPtr handed to native code as userData
    /// </summary>
    public abstract class AsyncOp<TOp> where TOp : AsyncOp<TOp> {
        /// <summary>
        /// Unallocated until GetHandle is first called
        /// </summary>
        GCHandle m_handle;

        /// <summary>
        /// True once native code has answered
        /// </summary>
        public bool IsComplete { get; private set; }

        /// <summary>
        /// The result native code answered with
        /// </summary>
        public UInt32 Result { get; private set; }

        /// <summary>
        /// Returns this op when the console took the request, else frees its handle and returns null
        /// </summary>
        public TOp Validate(bool accepted) {
            if (accepted) {
                return (TOp)this;
            }
            FreeHandle();
            return null;
        }

        public IntPtr GetHandle() {
            if (!m_handle.IsAllocated) {
                // Allocated only once, so repeated GetHandle calls return the same pointer and one
                // FreeHandle balances them; the strong handle keeps the op alive while native code
                // holds only the IntPtr
                m_handle = GCHandle.Alloc(this);
            }
            return GCHandle.ToIntPtr(m_handle);
        }

        /// <summary>
        /// Turns the userData native code hands back into the op behind it
        /// </summary>
        public static TOp GetMyObject(IntPtr handle) {
            // A zero userData gives null rather than an exception
            if (handle == IntPtr.Zero) {
                return null;
            }
            // as gives null when the handle's target is some other op type
            return GCHandle.FromIntPtr(handle).Target as TOp;
        }

        public void FreeHandle() {
            // Free clears the field, so a second FreeHandle does nothing
            if (m_handle.IsAllocated) {
                m_handle.Free();
            }
        }

        protected void Finish(UInt32 result) {
            Result = result;
            IsComplete = true;
        }
    }
}
