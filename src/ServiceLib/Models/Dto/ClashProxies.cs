namespace ServiceLib.Models.Dto;

/// <summary>The core's answer to GET /proxies: every outbound and group by its tag.</summary>
public class ClashProxies
{
    public Dictionary<string, ProxiesItem>? proxies { get; set; }
}

/// <summary>One outbound or group as the core's control API lists it.</summary>
public class ProxiesItem
{
    /// <summary>Selector, URLTest, ... for groups; the protocol for a plain outbound.</summary>
    public string? type { get; set; }

    /// <summary>For a group, the tag of the member in use.</summary>
    public string? now { get; set; }
}

/// <summary>The core's answer to GET /connections: the bytes it relayed each way since it started.</summary>
public class ClashConnections
{
    public long uploadTotal { get; set; }
    public long downloadTotal { get; set; }
}

/// <summary>An outbound handed to a delay test.</summary>
public class ClashProxyModel
{
    /// <summary>The outbound's tag in the core.</summary>
    public string? Name { get; set; }

    public string? Type { get; set; }
}
