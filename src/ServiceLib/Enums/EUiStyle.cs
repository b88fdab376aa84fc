namespace ServiceLib.Enums;

public enum EUiStyle
{
    Classic,
    Modern,
}
