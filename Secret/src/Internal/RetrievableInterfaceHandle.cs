/*
 * Base SafeHandle for a native SecretRetrievableInterface pointer; zero counts as invalid, and
 * subclasses decide ownership and release.
 */
using System;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    public abstract class RetrievableInterfaceHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected RetrievableInterfaceHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
    }
}
