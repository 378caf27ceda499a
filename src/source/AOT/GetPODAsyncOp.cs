using System;

namespace UnityAOT
{
    /// <summary>
    /// An async op whose native answer is a plain value
    /// </summary>
    public class GetPODAsyncOp<T> : AsyncOp<GetPODAsyncOp<T>> {
        public delegate void GetPODAsyncCallback(GetPODAsyncOp<T> op);

        GetPODAsyncCallback m_callback;

        /// <summary>
        /// The value native code answered with
        /// </summary>
        public T Value { get; private set; }

        public GetPODAsyncOp(GetPODAsyncCallback callback) {
            m_callback = callback;
        }

        public void Complete(UInt32 result, T value) {
            // Stored before Finish and the callback, so the callback always reads this answer's
            // value
            Value = value;
            Finish(result);
            if (m_callback != null) {
                m_callback(this);
            }
        }
    }
}
