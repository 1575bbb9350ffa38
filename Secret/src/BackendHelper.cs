using System;

namespace Secret
{
    /// <summary>Wraps a native object that implements SecretBackend but has no class of its own here.</summary>
    public sealed class BackendHelper : GObject.Object, Backend, GObject.InstanceFactory, GObject.GTypeProvider
    {
        internal BackendHelper(GObject.Internal.ObjectHandle handle) : base(handle)
        {
        }

        static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle)
        {
            var instance = new BackendHelper(new GObject.Internal.ObjectHandle(ptr));
            GObject.Internal.InstanceCache.AddToggleRef(instance);
            return instance;
        }

        public new static GObject.Type GetGType() => Internal.Backend.GetGType();
    }
}
