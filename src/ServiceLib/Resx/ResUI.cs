namespace ServiceLib.Resx;

/// <summary>The user-facing strings the library and the WPF shell share.</summary>
public static class ResUI
{
    public static string PleaseSelectServer => "请先选择服务器";
    public static string OperationSuccess => "操作成功";
    public static string OperationFailed => "操作失败";
    public static string TbStop => "停止";
    public static string LogLabel => "日志";
    public static string btnCopyLog => "复制日志";
}
