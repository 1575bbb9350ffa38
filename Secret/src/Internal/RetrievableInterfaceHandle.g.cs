// file generated from ReferenceStruct.mustache

using System;
using System.Runtime.InteropServices;
using GLib.Internal;
using GObject.Internal;
using Secret.Internal;

namespace Secret.Internal
{
    public class RetrievableInterfaceUnownedHandle : RetrievableInterfaceHandle
    {
        static RetrievableInterfaceUnownedHandle nullHandle = null;
        
        public static RetrievableInterfaceUnownedHandle NullHandle
        {
            get { return nullHandle ?? (nullHandle=new RetrievableInterfaceUnownedHandle()); }
        }
        
        internal RetrievableInterfaceUnownedHandle() : base(false) {}
        
        public RetrievableInterfaceUnownedHandle(IntPtr ptr) : base(false)
        {
            SetHandle(ptr);
        }

        public RetrievableInterfaceOwnedHandle Copy()
        {
            int size = Marshal.SizeOf<RetrievableInterfaceData>();
            IntPtr innerPtr = GLib.Functions.Memdup2(handle, (nuint)size);
            return new RetrievableInterfaceOwnedHandle(innerPtr);
        }
        
        protected override bool ReleaseHandle()
        {
            throw new Exception("UnownedHandle must not be freed");
        }
    }

    public class RetrievableInterfaceOwnedHandle : RetrievableInterfaceHandle
    {
        internal RetrievableInterfaceOwnedHandle() : base(true) {}
        
        public RetrievableInterfaceOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static RetrievableInterfaceOwnedHandle Create()
        {
            IntPtr innerPtr = GLib.Functions.Malloc((nuint)Marshal.SizeOf<RetrievableInterfaceData>());
            Marshal.StructureToPtr(new RetrievableInterfaceData(), innerPtr, false);
            return new RetrievableInterfaceOwnedHandle(innerPtr);
        }
        
        public void CopyTo(IntPtr ptr)
        {
            var data = Marshal.PtrToStructure<RetrievableInterfaceData>(handle);
            Marshal.StructureToPtr(data, ptr, false);
        }

        public RetrievableInterfaceUnownedHandle UnownedCopy()
        {
            int size = Marshal.SizeOf<RetrievableInterfaceData>();
            IntPtr innerPtr = GLib.Functions.Memdup2(handle, (nuint)size);
            return new RetrievableInterfaceUnownedHandle(innerPtr);
        }
        
        protected override bool ReleaseHandle()
        {
            GLib.Functions.Free(handle);
            return true;
        }
    }
    
    public abstract class RetrievableInterfaceArrayHandle : SafeHandle
    {
        public override sealed bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected RetrievableInterfaceArrayHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle) { }
    }

    public class RetrievableInterfaceArrayUnownedHandle : RetrievableInterfaceArrayHandle
    {
        static RetrievableInterfaceArrayUnownedHandle nullHandle = null;

        public static RetrievableInterfaceArrayUnownedHandle NullHandle
        {
            get { return nullHandle ?? (nullHandle=new RetrievableInterfaceArrayUnownedHandle()); }
        }
        
        private int length;
        
        internal RetrievableInterfaceArrayUnownedHandle() : base(false) {}
        
        public RetrievableInterfaceArrayUnownedHandle(IntPtr ptr, int length) : base(false)
        {
            this.length = length;
            SetHandle(ptr);
        }

        public Secret.RetrievableInterface[] ToArray(int length)
        {
            return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
        }
        
        public Secret.RetrievableInterface[]? ToNullableArray(int length)
        {
            if(IsInvalid) return null;
            
            var retValue = new Secret.RetrievableInterface[length];
            IntPtr innerPtr = handle;
            
            for (int i = 0; i < length; i++)
            {
                var innerHandle = new RetrievableInterfaceUnownedHandle(innerPtr).Copy();
                retValue[i] = new Secret.RetrievableInterface(innerHandle);
                innerPtr += Marshal.SizeOf<RetrievableInterfaceData>();
            }
            
            return retValue;
        }
        
        protected override bool ReleaseHandle()
        {
            throw new Exception("UnownedHandle must not be freed");
        }
    }

    public class RetrievableInterfaceArrayOwnedHandle : RetrievableInterfaceArrayHandle
    {
        private RetrievableInterfaceArrayOwnedHandle(IntPtr ptr) : base(true)
        {
            SetHandle(ptr);
        }

        public static unsafe RetrievableInterfaceArrayOwnedHandle Create(Secret.RetrievableInterface[] data)
        {
            int size = Marshal.SizeOf<RetrievableInterfaceData>();
            var innerData = (RetrievableInterfaceData*)GLib.Functions.MallocN((nuint)data.Length, (nuint)size);
            RetrievableInterfaceData* innerPtr = innerData;

            for (int i = 0; i < data.Length; i++)
            {
                var itemData = (RetrievableInterfaceData*)data[i].Handle.DangerousGetHandle();
                Buffer.MemoryCopy(itemData, innerPtr, size, size);

                innerPtr++;
            }

            return new RetrievableInterfaceArrayOwnedHandle((IntPtr)innerData);
        }
        
        protected override bool ReleaseHandle()
        {
            GLib.Functions.Free(handle);
            return true;
        }
    }
}
