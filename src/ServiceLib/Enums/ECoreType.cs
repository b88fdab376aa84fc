namespace ServiceLib.Enums;

public enum ECoreType
{
    Xray,
    Velo,
}
