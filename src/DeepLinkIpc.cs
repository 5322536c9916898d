using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace WelteVia.Services;

/// <summary>
/// Forwards a evnovia:// URL from a second clicked-link invocation to the already-running
/// first instance. A per-user named pipe — no inbound network port.
/// </summary>
public static class DeepLinkIpc
{
    /// <summary>First instance: listen for URLs (re-armed after each one) and hand them
    /// to the callback. Fire-and-forget; dies with the process.</summary>
    public static void StartServer(Action<string> onUrl)
        => _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One instance at most; a second server on the same name fails until this one
                    // is disposed at the end of the loop.
                    using var server = new NamedPipeServerStream(
                        ProductIdentity.DeepLinkPipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    // The sender closes its end after writing, so reading to the end yields the
                    // whole URL; whitespace or an empty message is ignored.
                    var url = (await reader.ReadToEndAsync()).Trim();
                    if (!string.IsNullOrEmpty(url)) onUrl(url);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[deeplink-ipc] server error: " + ex.Message);
                    // The pause stops a persistent failure, such as the name being taken, from
                    // spinning the loop.
                    await Task.Delay(500);
                }
            }
        });

    /// <summary>Second instance: send the URL to the running instance. False when none
    /// is listening (the caller then runs as a normal first instance).</summary>
    public static bool TrySend(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", ProductIdentity.DeepLinkPipeName, PipeDirection.Out);
            // Waits at most 2000 ms; a timeout means no first instance is listening and false is
            // returned.
            client.Connect(2000);
            // AutoFlush pushes the URL out before disposal closes the pipe and the reader sees the
            // end.
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.Write(url);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[deeplink-ipc] send failed: " + ex.Message);
            return false;
        }
    }
}
