namespace ServiceLib.Enums;

public enum EConfigType
{
    VLESS,
    PolicyGroup,
    ProxyChain,
}
