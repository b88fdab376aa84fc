using System.Net.NetworkInformation;
using ServiceLib.Common;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Core;

namespace ServiceLib.Services.CoreConfig;

/// <summary>The "dns" part of the core config, written from <see cref="VeloDnsItem"/>.</summary>
public static class VeloDnsConfig
{
    /// <summary>
    /// Servers are tagged by group (dns, bootstrap, custom-N, domestic, foreign), with "-N" added
    /// when a group has several. Each rule names the first server of its group; names no rule
    /// matches go to the first tunnel server.
    /// </summary>
    public static CoreDns Build(VeloDnsItem item)
    {
        var dns = new CoreDns();

        void AddGroup(string group, List<string> addresses, CoreDnsRule? rule)
        {
            for (var i = 0; i < addresses.Count; i++)
            {
                var tag = addresses.Count == 1 ? group : $"{group}-{i + 1}";
                dns.servers.Add(new CoreDnsServer
                {
                    tag = tag,
                    address = addresses[i],
                    bind_interface = item.BindInterface.IsNotEmpty() ? item.BindInterface : null,
                });
                if (i == 0 && rule != null)
                {
                    rule.server = tag;
                    dns.rules.Add(rule);
                }
            }
        }

        var tunnel = item.Servers.Concat(item.IncludeSystemDNS ? SystemDnsServers() : []).Distinct().ToList();
        AddGroup("dns", tunnel, null);
        dns.final = dns.servers.FirstOrDefault()?.tag;
        foreach (var (group, addresses, rule, _) in Rules(item))
        {
            AddGroup(group, addresses, rule);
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
    private static List<(string Group, List<string> Addresses, CoreDnsRule Rule, string? Label)> Rules(VeloDnsItem item)
    {
        var list = new List<(string, List<string>, CoreDnsRule, string?)>();
        if (item.BootstrapDNS.IsNotEmpty())
        {
            list.Add(("bootstrap", [item.BootstrapDNS.Trim()], new CoreDnsRule { outbound = "any" }, "代理服务器域名"));
        }

        foreach (var line in item.CustomDnsRules)
        {
            var parts = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                list.Add(($"custom-{list.Count(t => t.Item4 == null) + 1}", [parts[1]], new CoreDnsRule { domain_suffix = [parts[0]] }, null));
            }
        }

        if (item.SplitDnsEnabled && item.DomesticServers.Count > 0)
        {
            list.Add(("domestic", item.DomesticServers, new CoreDnsRule { geosite = ["cn"] }, "geosite:cn"));
        }
        if (item.SplitDnsEnabled && item.ForeignServers.Count > 0)
        {
            list.Add(("foreign", item.ForeignServers, new CoreDnsRule { geosite = ["geolocation-!cn"] }, "geosite:geolocation-!cn"));
        }
        return list;
    }
}
