namespace ServiceLib;

/// <summary>Constants shared by the library and its programs.</summary>
public static class Global
{
    public const string ConfigFileName = "guiNConfig.json";
    public const string ConfigDir = "guiConfigs";
    public const string LogDir = "guiLogs";
    public const string Loopback = "127.0.0.1";
    public const string HttpProtocol = "http://";
    public const string Socks5Protocol = "socks5://";
    public const string CoreConfigFileName = "config.json";

    // Routing modes: everything through the proxy, private addresses direct, or everything direct.
    public const string RoutingGlobalId = "lannovik:global";
    public const string RoutingBypassLanId = "lannovik:bypass_lan";
    public const string RoutingDirectId = "lannovik:direct";
}
