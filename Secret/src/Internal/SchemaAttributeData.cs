/*
 * One entry of SchemaData's attribute array: a native name pointer and the value's type.
 */
using System;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    /// <summary>The layout of SecretSchemaAttribute.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SchemaAttributeData
    {
        public IntPtr Name;
        public SchemaAttributeType Type;
    }
}
