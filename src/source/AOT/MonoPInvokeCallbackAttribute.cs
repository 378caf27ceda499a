using System;

namespace UnityAOT
{
    /// <summary>
    /// Marks a static method that native code calls back, so an AOT compiler keeps a native entry for it
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute {
        /// <summary>
        /// The delegate type names the native signature of the marked method; it is not stored
        /// </summary>
        public MonoPInvokeCallbackAttribute(Type delegateType) {
        }
    }
}
