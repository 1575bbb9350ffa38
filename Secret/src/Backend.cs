using System;

namespace Secret
{
    /// <summary>A password store that libsecret talks to (the SecretBackend interface).</summary>
    public interface Backend : GObject.NativeObject, IDisposable
    {
    }
}
