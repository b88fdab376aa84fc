using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.CoreConfig;

/// <summary>The "dns" part of the core config, written from <see cref="VeloDnsItem"/>.</summary>
public static class VeloDnsConfig
{
    /// <summary>
    /// Servers are tagged by group (dns, bootstrap, custom-N, domestic, foreign), with "-N" added
    /// when a group has several. Each rule names the first server of its group; names no rule
    /// matches go to the first tunnel server.
    /// </summary>
    public static JsonObject Build(VeloDnsItem item)
    {
        var servers = new JsonArray();
        var rules = new JsonArray();

        void AddGroup(string group, List<string> addresses, JsonObject? match)
        {
            for (var i = 0; i < addresses.Count; i++)
            {
                var tag = addresses.Count == 1 ? group : $"{group}-{i + 1}";
                var server = new JsonObject { ["tag"] = tag, ["address"] = addresses[i] };
                if (item.BindInterface.IsNotEmpty())
                {
                    server["bind_interface"] = item.BindInterface;
                }
                servers.Add(server);
                if (i == 0 && match != null)
                {
                    match["server"] = tag;
                    rules.Add(match);
                }
            }
        }

        var tunnel = item.Servers.Concat(item.IncludeSystemDNS ? SystemDnsServers() : []).Distinct().ToList();
        AddGroup("dns", tunnel, null);
        foreach (var rule in Rules(item))
        {
            AddGroup(rule.Group, rule.Addresses, rule.Match);
        }

        var dns = new JsonObject { ["servers"] = servers, ["rules"] = rules };
        if (tunnel.Count > 0)
        {
            dns["final"] = servers[0]!["tag"]!.GetValue<string>();
        }
        return dns;
    }

    /// <summary>The rules written without the user listing them, one "match → server" line each.</summary>
    public static List<string> AutoRules(VeloDnsItem item)
    {
        return Rules(item)
            .Where(t => t.Label != null)
            .Select(t => $"{t.Label} → {t.Addresses[0]}")
            .ToList();
    }

    /// <summary>This machine's DNS servers (on Linux .NET reads them from /etc/resolv.conf).</summary>
    public static List<string> SystemDnsServers()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(t => t.OperationalStatus != OperationalStatus.Down)
                .SelectMany(t => t.GetIPProperties().DnsAddresses)
                .Select(t => t.ToString())
                .Distinct()
                .ToList();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("VeloDnsConfig.SystemDnsServers", ex);
            return [];
        }
    }

    /// <summary>
    /// Bootstrap first, so the proxy servers' own names never go into the tunnel they open; the
    /// user's custom rules (no label: they are shown as typed) before the split rules.
    /// </summary>
    private static List<(string Group, List<string> Addresses, JsonObject Match, string? Label)> Rules(VeloDnsItem item)
    {
        var list = new List<(string, List<string>, JsonObject, string?)>();
        if (item.BootstrapDNS.IsNotEmpty())
        {
            list.Add(("bootstrap", [item.BootstrapDNS.Trim()], new JsonObject { ["outbound"] = "any" }, "代理服务器域名"));
        }

        var custom = 0;
        foreach (var line in item.CustomDnsRules)
        {
            var parts = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                custom++;
                list.Add(($"custom-{custom}", [parts[1]], new JsonObject { ["domain_suffix"] = new JsonArray(parts[0]) }, null));
            }
        }

        if (item.SplitDnsEnabled && item.DomesticServers.Count > 0)
        {
            list.Add(("domestic", item.DomesticServers, new JsonObject { ["geosite"] = new JsonArray("cn") }, "geosite:cn"));
        }
        if (item.SplitDnsEnabled && item.ForeignServers.Count > 0)
        {
            list.Add(("foreign", item.ForeignServers, new JsonObject { ["geosite"] = new JsonArray("geolocation-!cn") }, "geosite:geolocation-!cn"));
        }
        return list;
    }
}
