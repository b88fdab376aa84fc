using System.IO.Pipes;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>
/// One local channel per user between a running copy and a second launch: the second launch asks,
/// the running copy shows its window and answers.
/// </summary>
public static class GalvimexInstanceChannel
{
    private const string Request = "show";
    private const string Answer = "ok";

    /// <summary>The channel's name: the given one, else one per user.</summary>
    private static string PipeName(string? name)
    {
        return name.IsNotEmpty() ? name : $"ter-instance-{Environment.UserName}";
    }

    /// <summary>Asks the running copy to show itself; false when none answered within the timeout.</summary>
    public static bool TrySignalExisting(string? name, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var pipe = new NamedPipeClientStream(".", PipeName(name), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            pipe.ConnectAsync(cts.Token).GetAwaiter().GetResult();
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, leaveOpen: true);
            writer.WriteLine(Request);
            return reader.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult() == Answer;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TER: no running copy answered ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>Answers each request with onSignal until the returned handle is disposed.</summary>
    public static IDisposable? StartListener(Action onSignal, string? name)
    {
        var cts = new CancellationTokenSource();
        _ = ListenAsync(PipeName(name), onSignal, cts.Token);
        return cts;
    }

    private static async Task ListenAsync(string name, Action onSignal, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                if (await reader.ReadLineAsync(ct) == Request)
                {
                    onSignal();
                    await writer.WriteLineAsync(Answer);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Another copy holds the channel, or a caller went away mid-request.
                Logging.SaveLog("TER: instance channel", ex);
                await Task.Delay(500, ct).ContinueWith(_ => { });
            }
        }
    }
}
