// file generated from StaticClassHandle.mustache

using System;
using System.Runtime.InteropServices;
using GLib.Internal;
using GObject.Internal;
using Secret.Internal;

namespace Secret.Internal
{
    public class SchemaUnownedHandle : SchemaHandle
    {
        static SchemaUnownedHandle nullHandle = null;
        
        public static SchemaUnownedHandle NullHandle
        {
            get { return nullHandle ?? (nullHandle=new SchemaUnownedHandle()); }
        }
        
        internal SchemaUnownedHandle() : base(false) {}
        
        public SchemaUnownedHandle(IntPtr ptr) : base(false)
        {
            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            throw new Exception("UnownedHandle must not be freed");
        }
    }

    public class SchemaOwnedHandle : SchemaHandle
    {
        internal SchemaOwnedHandle() : base(true) {}
        
        public SchemaOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static SchemaOwnedHandle FromUnowned(IntPtr ptr)
        {
            return new SchemaOwnedHandle(GObject.Internal.Functions.BoxedCopy(Schema.GetGType(), ptr));
        }

        protected override bool ReleaseHandle()
        {
            GObject.Internal.Functions.BoxedFree(Schema.GetGType(), handle);
            return true;
        }
    }

    public class SchemaManagedHandle : SchemaOwnedHandle
    {
        private SchemaManagedHandle(IntPtr handle) : base(handle) { }

        public static SchemaManagedHandle Create()
        {
            IntPtr innerPtr = GLib.Functions.Malloc((nuint)Marshal.SizeOf<SchemaData>());
            Marshal.StructureToPtr(new SchemaData(), innerPtr, false);
            return new SchemaManagedHandle(innerPtr);
        }
        
        protected override bool ReleaseHandle()
        {
            GObject.Internal.Functions.BoxedFree(Schema.GetGType(), handle);
            return true;
        }
    }

    public abstract class SchemaArrayHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected SchemaArrayHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
    }
    
    public class SchemaArrayOwnedHandle : SchemaArrayHandle
    {
        private SchemaArrayOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static unsafe SchemaArrayOwnedHandle Create(Secret.Schema[] data)
        {
            int size = Marshal.SizeOf<SchemaData>();
            var innerData = (SchemaData*)GLib.Functions.MallocN((nuint)data.Length, (nuint)size);
            SchemaData* innerPtr = innerData;

            for (int i = 0; i < data.Length; i++)
            {
                var itemData = (SchemaData*)data[i].Handle.DangerousGetHandle();
                Buffer.MemoryCopy(itemData, innerPtr, size, size);

                innerPtr++;
            }

            return new SchemaArrayOwnedHandle((IntPtr)innerData);
        }
        
        protected override bool ReleaseHandle()
        {
            GLib.Functions.Free(handle);
            return true;
        }
    }
}
