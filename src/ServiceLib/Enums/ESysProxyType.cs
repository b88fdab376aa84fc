namespace ServiceLib.Enums;

public enum ESysProxyType
{
    ForcedClear,
    ForcedChange,
    Unchanged,
    Pac,
}
