using System;

namespace UnityAOT
{
    /// <summary>
    /// An async op whose native answer is a pointer that T is built from (T has a constructor taking that IntPtr)
    /// </summary>
    public class GetObjectAsyncOp<T> : AsyncOp<GetObjectAsyncOp<T>> where T : class {
        public delegate void GetObjectAsyncCallback(GetObjectAsyncOp<T> op);

        GetObjectAsyncCallback m_callback;

        /// <summary>
        /// The object built from the native answer, null when there was none
        /// </summary>
        public T Value { get; private set; }

        public GetObjectAsyncOp(GetObjectAsyncCallback callback) {
            m_callback = callback;
        }

        public void Complete(UInt32 result, IntPtr lresult) {
            // A zero pointer leaves Value null, e.g. when no list came back
            if (lresult != IntPtr.Zero) {
                // T needs a public constructor taking an IntPtr, or this throws; Value is set
                // before the callback reads it
                Value = (T)Activator.CreateInstance(typeof(T), lresult);
            }
            Finish(result);
            if (m_callback != null) {
                m_callback(this);
            }
        }
    }
}
