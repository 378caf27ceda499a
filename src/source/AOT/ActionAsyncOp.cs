using System;
using UnityPlugin;

namespace UnityAOT
{
    /// <summary>
    /// An async op for a native action that answers with a result and a status only
    /// </summary>
    public class ActionAsyncOp : AsyncOp<ActionAsyncOp> {
        public delegate void ActionAsyncCallback(ActionAsyncOp op);

        ActionAsyncCallback m_callback;
        Action<string> m_logger;

        /// <summary>
        /// The status native code answered with
        /// </summary>
        public UInt32 Status { get; private set; }

        public ActionAsyncOp(ActionAsyncCallback callback, Action<string> logger) {
            m_callback = callback;
            m_logger = logger;
        }

        /// <summary>
        /// Records the outcome and runs the callback; an exception from the callback goes to the logger
        /// </summary>
        public void Complete(UInt32 result, UInt32 status) {
            // Status and Result are both recorded before the callback runs, so it sees the whole
            // outcome
            Status = status;
            // Finish marks the op complete before the callback, so the op counts as complete even
            // if the callback throws
            Finish(result);
            try {
                if (m_callback != null) {
                    m_callback(this);
                }
            }
            catch (Exception e) {
                // Caught here so an exception from game code never unwinds into the native caller
                m_logger(Utils.FormatException(e));
            }
        }

        /// <summary>
        /// Completes and frees the op behind userData
        /// </summary>
        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void GenericActionThunk(UInt32 result, UInt32 status, IntPtr userData) {
            ActionAsyncOp op = GetMyObject(userData);
            if (op != null) {
                op.Complete(result, status);
                // Freed only after Complete, once per native answer; after this the same userData
                // no longer resolves to the op
                op.FreeHandle();
            }
        }
    }
}
