/*
 * SafeHandles for native SecretValue pointers: zero is invalid, and the owned subclass drops its
 * reference through the SecretValue GType's boxed free.
 */
using System;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    public abstract class ValueHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected ValueHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
    }

    /// <summary>A reference to a SecretValue that is released with secret_value_unref.</summary>
    public class ValueOwnedHandle : ValueHandle
    {
        /// <summary>
        /// Parameterless, so the marshaller can create it for returned values; it always owns.
        /// </summary>
        internal ValueOwnedHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            GObject.Internal.Functions.BoxedFree(Value.GetGType(), handle);
            return true;
        }
    }
}
