using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Allelin.Tests.Stubs;

/// <summary>
/// The stand-in tests point the program at loopback through process-wide ALLELIN_…_HOST
/// variables, so they run on their own, after the parallel tests, and put each variable back.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class StandIns
{
    public const string Name = "Stand-in servers";

    public static IDisposable Env(string name, string value)
    {
        var was = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        return new Restore(() => Environment.SetEnvironmentVariable(name, was));
    }

    /// <summary>Whether the certificate chains to the stand-in's own CA.</summary>
    public static bool ChainsTo(X509Certificate2 certificate, X509Certificate2 root)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
        return chain.Build(certificate);
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }
}
