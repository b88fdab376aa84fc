using System.Windows.Media;

namespace v2rayN.Common;

/// <summary>
/// Constants of the WPF program. The unqualified <c>Global</c> in its code resolves here (the
/// program imports v2rayN.Common, not ServiceLib's root namespace), so the addresses ServiceLib keeps
/// are forwarded rather than written twice.
/// </summary>
public static class Global
{
    /// <summary>The UI font; Chinese text first.</summary>
    public static readonly FontFamily FontFamily = new("Microsoft YaHei UI, Segoe UI");

    public const string Loopback = ServiceLib.Global.Loopback;
    public const string HttpProtocol = ServiceLib.Global.HttpProtocol;
    public const string Socks5Protocol = ServiceLib.Global.Socks5Protocol;
}
