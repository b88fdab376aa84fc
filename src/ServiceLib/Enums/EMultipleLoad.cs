namespace ServiceLib.Enums;

public enum EMultipleLoad
{
    LeastPing,
    Fallback,
    LoadBalance,
    ManualSelect,
}
