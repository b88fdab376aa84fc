// Stand-in for the proxy core program: `core run -c <config.json>`. Listens on the config's mixed inbounds,
// relays each connection directly, serves the Clash-style control API; ends on SIGTERM, Ctrl+C or when the
// parent closes the stdin pipe it gave.
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CoreStub;

var c = Array.IndexOf(args, "-c");
if (args.FirstOrDefault() != "run" || c < 0 || c + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: core run -c <config.json>");
    return 1;
}
CoreConfig config;
try
{
    config = CoreConfig.Load(args[c + 1]);
}
catch (Exception ex)
{
    Console.Error.WriteLine($"core: invalid config {args[c + 1]}: {ex.Message}");
    return 1;
}

var inbounds = config.Inbounds.Select(i => new MixedInbound(i)).ToList();
WebApplication? api = null;
try
{
    // The control API comes up first: a caller that sees the inbound listening may use the API at once.
    if (config.Controller is { } controller)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{controller}");
        api = builder.Build();
        new ClashApi(config.Outbounds).Map(api);
        await api.StartAsync();
    }
    foreach (var inbound in inbounds)
    {
        inbound.Start();
    }
}
catch (Exception ex) when (ex is SocketException or IOException)
{
    Console.Error.WriteLine($"core: cannot listen: {ex.Message}");
    return 1;
}

using var stop = new CancellationTokenSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; stop.Cancel(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, s => { s.Cancel = true; stop.Cancel(); });
api?.Lifetime.ApplicationStopping.Register(stop.Cancel);
// Only a pipe counts as the parent's hold on us: a terminal or /dev/null stdin would end the run at once.
if (OperatingSystem.IsLinux() && new FileInfo("/proc/self/fd/0").LinkTarget?.StartsWith("pipe:") == true)
{
    _ = Task.Run(() =>
    {
        using var input = Console.OpenStandardInput();
        var buffer = new byte[256];
        while (input.Read(buffer) > 0)
        {
        }
        stop.Cancel();
    });
}

var runs = inbounds.Select(i => i.RunAsync(stop.Token)).ToList();
if (config.Controller is not null)
{
    Console.WriteLine($"core: clash api {config.Controller}");
}
foreach (var inbound in config.Inbounds)
{
    Console.WriteLine($"core: listening {inbound.Listen}:{inbound.Port}");
}
await Task.WhenAll(runs);
if (api is not null)
{
    await api.StopAsync();
}
Console.WriteLine("core: stopped");
return 0;
