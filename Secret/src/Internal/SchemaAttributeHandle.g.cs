// file generated from StaticClassHandle.mustache

using System;
using System.Runtime.InteropServices;
using GLib.Internal;
using GObject.Internal;
using Secret.Internal;

namespace Secret.Internal
{
    public abstract class SchemaAttributeHandle : SafeHandle, IEquatable<SchemaAttributeHandle?>
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected SchemaAttributeHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
        
        public SchemaAttributeOwnedHandle OwnedCopy()
        {
            return new SchemaAttributeOwnedHandle(GObject.Internal.Functions.BoxedCopy(SchemaAttribute.GetGType(), handle));
        }

        public SchemaAttributeUnownedHandle UnownedCopy()
        {
            return new SchemaAttributeUnownedHandle(GObject.Internal.Functions.BoxedCopy(SchemaAttribute.GetGType(), handle));
        }

        public IntPtr GetName()
        {
            if(IsClosed || IsInvalid) throw new InvalidOperationException("Handle is closed or invalid");
            var data = Marshal.PtrToStructure<SchemaAttributeData>(handle);
            return data.Name;
        }
        
        public void SetName(IntPtr value)
        {
            if(IsClosed || IsInvalid) throw new InvalidOperationException("Handle is closed or invalid");
            var data = Marshal.PtrToStructure<SchemaAttributeData>(handle);
            data.Name = value;
            Marshal.StructureToPtr(data, handle, false);
        }
        
        public SchemaAttributeType GetType()
        {
            if(IsClosed || IsInvalid) throw new InvalidOperationException("Handle is closed or invalid");
            var data = Marshal.PtrToStructure<SchemaAttributeData>(handle);
            return data.Type;
        }
        
        public void SetType(SchemaAttributeType value)
        {
            if(IsClosed || IsInvalid) throw new InvalidOperationException("Handle is closed or invalid");
            var data = Marshal.PtrToStructure<SchemaAttributeData>(handle);
            data.Type = value;
            Marshal.StructureToPtr(data, handle, false);
        }
        
        public bool Equals(SchemaAttributeHandle? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return handle.Equals(other.handle);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is SchemaAttributeHandle handle && Equals(handle);
        }

        public override int GetHashCode() => handle.GetHashCode();
    }
    
    public class SchemaAttributeUnownedHandle : SchemaAttributeHandle
    {
        static SchemaAttributeUnownedHandle nullHandle = null;
        
        public static SchemaAttributeUnownedHandle NullHandle
        {
            get { return nullHandle ?? (nullHandle=new SchemaAttributeUnownedHandle()); }
        }
        
        internal SchemaAttributeUnownedHandle() : base(false) {}
        
        public SchemaAttributeUnownedHandle(IntPtr ptr) : base(false)
        {
            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            throw new Exception("UnownedHandle must not be freed");
        }
    }

    public class SchemaAttributeOwnedHandle : SchemaAttributeHandle
    {
        internal SchemaAttributeOwnedHandle() : base(true) {}
        
        public SchemaAttributeOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static SchemaAttributeOwnedHandle FromUnowned(IntPtr ptr)
        {
            return new SchemaAttributeOwnedHandle(GObject.Internal.Functions.BoxedCopy(SchemaAttribute.GetGType(), ptr));
        }

        protected override bool ReleaseHandle()
        {
            GObject.Internal.Functions.BoxedFree(SchemaAttribute.GetGType(), handle);
            return true;
        }
    }

    public class SchemaAttributeManagedHandle : SchemaAttributeOwnedHandle
    {
        private SchemaAttributeManagedHandle(IntPtr handle) : base(handle) { }

        public static SchemaAttributeManagedHandle Create()
        {
            IntPtr innerPtr = GLib.Functions.Malloc((nuint)Marshal.SizeOf<SchemaAttributeData>());
            Marshal.StructureToPtr(new SchemaAttributeData(), innerPtr, false);
            return new SchemaAttributeManagedHandle(innerPtr);
        }
        
        protected override bool ReleaseHandle()
        {
            GObject.Internal.Functions.BoxedFree(SchemaAttribute.GetGType(), handle);
            return true;
        }
    }

    public abstract class SchemaAttributeArrayHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected SchemaAttributeArrayHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
    }

    public class SchemaAttributeArrayUnownedHandle : SchemaAttributeArrayHandle
    {
        static SchemaAttributeArrayUnownedHandle nullHandle = null;

        public static SchemaAttributeArrayUnownedHandle NullHandle
        {
            get { return nullHandle ?? (nullHandle=new SchemaAttributeArrayUnownedHandle()); }
        }
        
        private int length;
        
        internal SchemaAttributeArrayUnownedHandle() : base(false) {}
        
        public SchemaAttributeArrayUnownedHandle(IntPtr ptr, int length) : base(false)
        {
            this.length = length;
            SetHandle(ptr);
        }

        public Secret.SchemaAttribute[] ToArray(int length)
        {
            return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
        }
        
        public Secret.SchemaAttribute[]? ToNullableArray(int length)
        {
            if(IsInvalid) return null;
            
            var retValue = new Secret.SchemaAttribute[length];
            IntPtr innerPtr = handle;
            
            for (int i = 0; i < length; i++)
            {
                var innerHandle = new SchemaAttributeUnownedHandle(innerPtr).OwnedCopy();
                retValue[i] = new Secret.SchemaAttribute(innerHandle);
                innerPtr += Marshal.SizeOf<SchemaAttributeData>();
            }
            
            return retValue;
        }
        
        protected override bool ReleaseHandle()
        {
            throw new Exception("UnownedHandle must not be freed");
        }
    }

    public class SchemaAttributeArrayOwnedHandle : SchemaAttributeArrayHandle
    {
        private SchemaAttributeArrayOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static unsafe SchemaAttributeArrayOwnedHandle Create(Secret.SchemaAttribute[] data)
        {
            int size = Marshal.SizeOf<SchemaAttributeData>();
            var innerData = (SchemaAttributeData*)GLib.Functions.MallocN((nuint)data.Length, (nuint)size);
            SchemaAttributeData* innerPtr = innerData;

            for (int i = 0; i < data.Length; i++)
            {
                var itemData = (SchemaAttributeData*)data[i].Handle.DangerousGetHandle();
                Buffer.MemoryCopy(itemData, innerPtr, size, size);

                innerPtr++;
            }

            return new SchemaAttributeArrayOwnedHandle((IntPtr)innerData);
        }
        
        protected override bool ReleaseHandle()
        {
            GLib.Functions.Free(handle);
            return true;
        }
    }
}
