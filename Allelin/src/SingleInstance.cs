using System.IO.Pipes;

namespace Allelin;

/// <summary>
/// One running copy of the Windows program per user. The first launch claims the instance and
/// listens on a named pipe; a later launch forwards its files down the pipe and ends, so they open
/// in the running copy's windows.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>The pipe, and the claim's name, for this user.</summary>
    public static readonly string PipeName = "Allelin-" + Environment.UserName;

    private readonly Mutex _claim;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Files forwarded by a later launch, raised off the UI thread; an empty list asks
    /// only for the program to come forward.</summary>
    public event Action<IReadOnlyList<string>>? Received;

    private SingleInstance(Mutex claim) => _claim = claim;

    /// <summary>Claims the instance; null when another copy holds it.</summary>
    public static SingleInstance? Claim()
    {
        var claim = new Mutex(true, @"Local\" + PipeName, out bool created);
        if (created) return new SingleInstance(claim);
        claim.Dispose();
        return null;
    }

    /// <summary>Sends the files to the copy listening on the pipe, one path a line. False when no
    /// copy answers in time, so this launch carries on by itself.</summary>
    public static bool Forward(string pipeName, IReadOnlyList<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            foreach (var file in files) writer.WriteLine(file);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Listens on the pipe until disposed: each connection's lines are one forwarding.</summary>
    public void Listen(string pipeName) => Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                var files = new List<string>();
                using var reader = new StreamReader(server);
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                    if (line.Length > 0) files.Add(line);
                Received?.Invoke(files);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that went away mid-message: wait for the next one.
            }
        }
    });

    public void Dispose()
    {
        _stop.Cancel();
        try { _claim.ReleaseMutex(); }
        catch (ApplicationException) { }
        _claim.Dispose();
        _stop.Dispose();
    }
}
