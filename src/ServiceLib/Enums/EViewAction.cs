namespace ServiceLib.Enums;

public enum EViewAction
{
    CloseWindow,
    ShowMsg,
}
