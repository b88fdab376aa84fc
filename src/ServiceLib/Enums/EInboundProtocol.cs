namespace ServiceLib.Enums;

public enum EInboundProtocol
{
    socks,
}
