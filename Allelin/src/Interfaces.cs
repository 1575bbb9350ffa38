/*
 * Declares contracts only; no member carries code, so all behaviour comes from the classes that
 * implement them. The Mcp types form a chain. An IMcpListener accepts IMcpConnection objects that
 * expose a Stream, and IMcpShell lists IMcpWindow objects and creates IMcpHiddenPage objects. Both
 * of those extend IMcpPage, so the same readiness, file-registration, export and CallAsync members
 * work on a visible window or a hidden page. The other interfaces stand alone, exchanging strings,
 * byte arrays, JsonObject values and the LicenseResult, ProfileSetup and OcrPixelWord types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Allelin
{
    internal interface ICloudTokenStore
    {
        string Get(string key);
        void Set(string key, string value);
        void Remove(string key);
    }

    internal interface IDataProtector
    {
        byte[] Protect(byte[] data);
        byte[] Unprotect(byte[] data);
    }

    internal interface ILicenseVerifier
    {
        Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken);
        Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken);
        Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken);
    }

    internal interface IMcpApproval
    {
        void Dismiss();
    }

    /// <summary>
    /// IDisposable, so code that accepts a connection can end it with a using block.
    /// </summary>
    internal interface IMcpConnection : IDisposable
    {
        Stream Stream { get; }
    }

    internal interface IMcpHiddenPage : IMcpPage, IDisposable
    {
        bool Failed { get; }
    }

    internal interface IMcpListener : IDisposable
    {
        Task<IMcpConnection> AcceptAsync(CancellationToken cancel);
    }

    internal interface IMcpPage
    {
        Task<bool> WhenReadyAsync();
        string RegisterFile(string path);
        string RegisterExport(string path);
        void UnregisterExport(string url);
        void SetWritable(bool on);
        Task<PageCallResult> CallAsync(string body, JsonObject args, TimeSpan timeout);
    }

    internal interface IMcpShell
    {
        IReadOnlyList<IMcpWindow> Windows { get; }
        IMcpHiddenPage CreateHiddenPage();
        /// <summary>
        /// The answer comes through the Action&lt;bool, bool&gt; callback rather than the return
        /// value. The returned IMcpApproval offers only Dismiss.
        /// </summary>
        IMcpApproval ShowApproval(McpApprovalRequest request, Action<bool, bool> answer);
    }

    internal interface IMcpWindow : IMcpPage
    {
        string FilePath { get; }
        string SetFolder { get; }
        int Sheets { get; }
        int Markups { get; }
        bool IsReady { get; }
    }

    internal interface IOcrEngine
    {
        string Name { get; }
        string Unavailable { get; }
        Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel);
    }

    internal interface IProfileStore
    {
        ProfileSetup Load();
        void Save(ProfileSetup setup, IEnumerable<ProfileGroup> groups);
        string FirmProfilePath { get; set; }
        double FirmProfileApplied { get; set; }
    }

    internal interface ISignatureKeyProvider
    {
        byte[] Key();
    }

    internal interface IStandardsTarget
    {
        JsonObject ToolStyle(string tool);
        void SetToolStyle(string tool, JsonObject style);
        JsonObject DefaultScale { get; }
        void SetDefaultScale(JsonObject scale);
        void SetDepthUnit(string unit);
        List<JsonObject> ToolChest { get; set; }
    }

    internal interface ITrialRecord
    {
        /// <summary>
        /// Returns a nullable DateTimeOffset, so callers must handle null as well as a stored
        /// start.
        /// </summary>
        DateTimeOffset? Read();
        void Write(DateTimeOffset start);
    }
}
