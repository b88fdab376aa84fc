/*
 * Static properties that return fixed Chinese texts; no culture lookup is done, so every caller
 * gets these strings whatever the system language.
 */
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
    public static string MsgSubUpdateFailed => "订阅更新失败";
    public static string MsgSubNotBase64 => "订阅内容不是 base64";
    public static string MsgSubNoServers => "订阅中没有可识别的节点";
    public static string MsgCoreNotFound => "找不到核心程序";
    public static string MsgCoreStartFailed => "核心启动失败";
    /// <summary>
    /// The three routing names match the three modes CoreConfigService.GenRouting tells apart.
    /// </summary>
    public static string RoutingGlobal => "全局代理";
    public static string RoutingBypassLan => "绕过局域网";
    public static string RoutingDirect => "全部直连";
}
