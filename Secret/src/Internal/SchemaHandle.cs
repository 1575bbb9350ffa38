/*
 * Base handle for a native SecretSchema pointer; zero is invalid, and OwnedCopy wraps a boxed copy
 * in a SchemaOwnedHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    public abstract class SchemaHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected SchemaHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }

        /// <summary>A reference of the caller's own; secret_schema_ref copies a static schema.</summary>
        public SchemaOwnedHandle OwnedCopy()
        {
            // The GType's boxed copy function makes the result, so it does not depend on this
            // handle staying open.
            return new SchemaOwnedHandle(GObject.Internal.Functions.BoxedCopy(Schema.GetGType(), handle));
        }
    }
}
