// Stand-in for the proxy core program: the parts of the core config (written by ServiceLib.Services.CoreConfig)
// that the stand-in reads.
using System.Net;
using System.Text.Json.Nodes;

namespace CoreStub;

/// <summary>A "mixed" inbound: where the stand-in listens.</summary>
public sealed record Inbound(IPAddress Listen, int Port);

/// <summary>An outbound as the control API shows it; groups carry their members.</summary>
public sealed record Outbound(string Type, string Tag, string? Server, int ServerPort, List<string> Members, string? Default);

/// <summary>The core config: inbounds, outbounds and the control API address.</summary>
public sealed class CoreConfig
{
    public List<Inbound> Inbounds { get; } = [];
    public List<Outbound> Outbounds { get; } = [];
    public string? Controller { get; private set; }

    /// <summary>Reads the config; throws on a file that is missing or not of the expected shape.</summary>
    public static CoreConfig Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException("not a JSON object");
        var config = new CoreConfig();
        foreach (var node in root["inbounds"]?.AsArray() ?? [])
        {
            var type = (string?)node?["type"];
            if (type != "mixed")
            {
                // Only the mixed inbound is stood in for; others (e.g. tun) are left out, not fatal.
                Console.WriteLine($"core: inbound type {type} not supported, skipped");
                continue;
            }
            var port = (int?)node!["listen_port"] ?? 0;
            if (port is <= 0 or > 65535)
            {
                throw new InvalidDataException("inbound without a valid listen_port");
            }
            config.Inbounds.Add(new Inbound(IPAddress.Parse((string?)node["listen"] ?? "127.0.0.1"), port));
        }
        if (config.Inbounds.Count == 0)
        {
            throw new InvalidDataException("no mixed inbound");
        }
        foreach (var node in root["outbounds"]?.AsArray() ?? [])
        {
            var tag = (string?)node?["tag"] ?? throw new InvalidDataException("outbound without a tag");
            var members = node!["outbounds"]?.AsArray().Select(m => (string)m!).ToList() ?? [];
            config.Outbounds.Add(new Outbound((string?)node["type"] ?? "", tag, (string?)node["server"],
                (int?)node["server_port"] ?? 0, members, (string?)node["default"]));
        }
        config.Controller = (string?)root["experimental"]?["clash_api"]?["external_controller"];
        return config;
    }
}
