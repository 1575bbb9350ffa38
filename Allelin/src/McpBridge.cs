using System.Net.Sockets;

namespace Allelin;

/// <summary>
/// <c>Allelin --mcp</c>: what an assistant starts. It joins its standard streams to the running
/// Allelin PDF's host socket, starting Allelin in the background first when none is running.
/// </summary>
internal static class McpBridge
{
    public const string Flag = "--mcp";

    public static bool Requested(string[] args) => args.Contains(Flag);

    /// <returns>0 when the assistant closed the conversation, 1 when no host could be reached.</returns>
    public static int Run(McpPaths paths, Action launch)
    {
        var socket = Connect(paths);
        if (socket == null)
        {
            launch();
            // A started Allelin needs a moment to bring its host up.
            for (var i = 0; i < 120 && socket == null; i++)
            {
                Thread.Sleep(250);
                socket = Connect(paths);
            }
        }
        if (socket == null)
        {
            Console.Error.WriteLine("Allelin PDF isn't answering assistants: turn AI assistants on in its Settings.");
            return 1;
        }
        using var stream = new NetworkStream(socket, ownsSocket: true);
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        var up = Task.Run(async () =>
        {
            try { await input.CopyToAsync(stream); socket.Shutdown(SocketShutdown.Send); }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        });
        try { stream.CopyTo(output); }
        catch (Exception e) when (e is IOException or SocketException) { }
        return 0;
    }

    static Socket? Connect(McpPaths paths)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(paths.Socket));
            return socket;
        }
        catch (SocketException)
        {
            socket.Dispose();
            return null;
        }
    }
}
