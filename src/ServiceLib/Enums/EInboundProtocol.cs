namespace ServiceLib.Enums;

/// <summary>Local listeners; each sits at Config.InItem.LocalPort plus its number.</summary>
public enum EInboundProtocol
{
    socks,

    /// <summary>The core's control (Clash) API.</summary>
    api,
}
