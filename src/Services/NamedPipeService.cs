using System.IO;
using System.IO.Pipes;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>
/// Lets a second instance hand its URL to the first. Created in the first instance, it raises
/// UrlReceived on the thread that created it for each URL sent with SendToMainInstance.
/// </summary>
public sealed class NamedPipeService : IDisposable {
    private static readonly string PipeName = "zalvanex-" + Environment.UserName;
    private readonly CancellationTokenSource _stop = new();

    public event Action<string>? UrlReceived;

    public NamedPipeService() {
        _ = ListenAsync(SynchronizationContext.Current, _stop.Token);
    }

    private async Task ListenAsync(SynchronizationContext? context, CancellationToken token) {
        while (!token.IsCancellationRequested) {
            string url;
            await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try {
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(server);
                url = await reader.ReadToEndAsync(token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                return;
            } catch (IOException) {
                continue; // The sender went away before it finished.
            }

            if (context is null) UrlReceived?.Invoke(url);
            else context.Post(_ => UrlReceived?.Invoke(url), null);
        }
    }

    /// <summary>Returns false when no first instance answers within a short wait.</summary>
    public static bool SendToMainInstance(string url) {
        try {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.Write(url);
            return true;
        } catch (Exception e) when (e is TimeoutException or IOException) {
            return false;
        }
    }

    public void Dispose() {
        _stop.Cancel();
        _stop.Dispose();
    }
}
