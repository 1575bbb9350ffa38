/*
 * Mirrors SecretSchema field for field, so a native schema can be read or built in place; field
 * order and sizes must stay exactly as the native record has them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    /// <summary>The layout of SecretSchema.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SchemaData
    {
        public IntPtr Name;
        public SchemaFlags Flags;
        /// <summary>
        /// Thirty-two entries stored inline, not a pointer to a separate array.
        /// </summary>
        public SchemaAttributeDataArray Attributes;
        /// <summary>
        /// The int and seven pointers reserve space, so the struct's size and offsets match.
        /// </summary>
        public int Reserved;
        public IntPtr Reserved1;
        public IntPtr Reserved2;
        public IntPtr Reserved3;
        public IntPtr Reserved4;
        public IntPtr Reserved5;
        public IntPtr Reserved6;
        public IntPtr Reserved7;
    }

    /// <summary>SecretSchema's fixed array of 32 attributes.</summary>
    [InlineArray(32)]
    public struct SchemaAttributeDataArray
    {
        private SchemaAttributeData _element;
    }
}
