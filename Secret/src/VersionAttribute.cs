using System;

namespace Secret
{
    /// <summary>The libsecret version that first has the member it marks.</summary>
    public class VersionAttribute : Attribute
    {
        public string Version { get; }

        public VersionAttribute(string version)
        {
            Version = version;
        }
    }
}
