using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

/// <summary>
/// Checks what this program needs to run: the core program, the local port, the config folder and the
/// system proxy. The order is fixed, so two people's results line up; some failures can be fixed here.
/// </summary>
public static class EnvironmentCheckService
{
    public enum CheckLevel
    {
        Ok,
        Info,
        Warn,
        Fail,
    }

    public sealed record CheckItem(string Key, string Title, string Description);

    public sealed record CheckResult(string Key, string Title, CheckLevel Level, string Summary, IReadOnlyList<string> Details)
    {
        /// <summary>Text of the fix button; null when there is nothing to fix here.</summary>
        public string? FixLabel { get; init; }
    }

    public static IReadOnlyList<CheckItem> Items { get; } =
    [
        new("core", "内核程序", "检查内核程序是否存在、能否正常启动"),
        new("port", "本地端口", "检查本地代理端口是否被其他程序占用"),
        new("config", "配置目录", "检查配置目录能否写入"),
        new("sysproxy", "系统代理", "检查系统代理是否指向正在运行的内核"),
    ];

    /// <summary>Runs every check in order, handing each result over as soon as it is known.</summary>
    public static async Task<IReadOnlyList<CheckResult>> RunAllAsync(Config cfg, Action<CheckResult> onEach, CancellationToken ct)
    {
        var results = new List<CheckResult>();
        foreach (var item in Items)
        {
            ct.ThrowIfCancellationRequested();
            CheckResult result;
            try
            {
                result = item.Key switch
                {
                    "core" => await CheckCoreAsync(item, cfg),
                    "port" => CheckPort(item, cfg),
                    "config" => CheckConfig(item),
                    _ => await CheckSysProxyAsync(item, cfg, ct),
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logging.SaveLog($"Environment check {item.Key}", ex);
                result = new(item.Key, item.Title, CheckLevel.Fail, "检测出错", [ex.Message]);
            }
            results.Add(result);
            onEach(result);
        }
        return results;
    }

    /// <summary>Repairs what the check of this key found; returns the message shown to the user.</summary>
    public static async Task<string> FixAsync(string key)
    {
        var cfg = AppManager.Instance.Config;
        switch (key)
        {
            case "port":
                cfg.InItem.LocalPort = FreeLocalPort();
                await ConfigHandler.SaveConfig(cfg);
                // The running core still holds the old port until it is started again.
                AppEvents.ReloadRequested.Publish();
                return $"本地端口已改为 {cfg.InItem.LocalPort}";

            case "sysproxy":
                AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedClear);
                return "已关闭系统代理";

            default:
                return "该项没有自动修复";
        }
    }

    /// <summary>Starts a core of its own on a free port with the default server (or a stand-in node) and stops it.</summary>
    private static async Task<CheckResult> CheckCoreAsync(CheckItem item, Config cfg)
    {
        var path = CoreManager.GetCorePath(cfg);
        if (!File.Exists(path))
        {
            return new(item.Key, item.Title, CheckLevel.Fail, "找不到内核程序", [path, "请重新安装本程序，或在设置中指定内核路径"]);
        }
        var node = await AppManager.Instance.GetProfileItem(cfg.IndexId ?? string.Empty)
            ?? new ProfileItem { Remarks = item.Title, Address = Global.Loopback, Port = 1 };
        var process = await CoreManager.Instance.StartTestCore(cfg, node, Utils.GetFreePort());
        if (process == null)
        {
            return new(item.Key, item.Title, CheckLevel.Fail, "内核无法启动", [path, "原因见日志（guiLogs 目录）"]);
        }
        CoreManager.Instance.StopTestCore(process);
        return new(item.Key, item.Title, CheckLevel.Ok, "内核可以正常启动", [path]);
    }

    private static CheckResult CheckPort(CheckItem item, Config cfg)
    {
        var port = cfg.InItem.LocalPort;
        if (IsFree(port))
        {
            return new(item.Key, item.Title, CheckLevel.Ok, $"端口 {port} 空闲", []);
        }
        if (CoreManager.Instance.RunningItem != null)
        {
            return new(item.Key, item.Title, CheckLevel.Ok, $"端口 {port} 由本程序的内核使用", []);
        }
        return new(item.Key, item.Title, CheckLevel.Fail, $"端口 {port} 已被其他程序占用",
            ["内核无法在该端口监听，代理将不能使用"]) { FixLabel = "更换端口" };
    }

    private static CheckResult CheckConfig(CheckItem item)
    {
        var dir = Utils.GetConfigPath();
        try
        {
            var probe = Path.Combine(dir, $"check-{Utils.GetGuid()}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return new(item.Key, item.Title, CheckLevel.Ok, "配置目录可以写入", [dir]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(item.Key, item.Title, CheckLevel.Fail, "配置目录无法写入，设置将无法保存",
                [dir, ex.Message, "请把程序放到有写入权限的文件夹"]);
        }
    }

    private static async Task<CheckResult> CheckSysProxyAsync(CheckItem item, Config cfg, CancellationToken ct)
    {
        var port = cfg.InItem.LocalPort;
        if (cfg.SystemProxyItem.SysProxyType != ESysProxyType.ForcedChange)
        {
            return new(item.Key, item.Title, CheckLevel.Ok, "系统代理未由本程序开启", []);
        }
        if (await IsListeningAsync(port, ct))
        {
            return new(item.Key, item.Title, CheckLevel.Ok, $"系统代理指向 {Global.Loopback}:{port}，内核正在监听", []);
        }
        return new(item.Key, item.Title, CheckLevel.Fail, $"系统代理指向 {Global.Loopback}:{port}，但没有程序在监听",
            ["此时浏览器等程序将无法上网"]) { FixLabel = "关闭系统代理" };
    }

    /// <summary>
    /// A free port for Config.InItem.LocalPort whose next port, where the core's control API listens, is
    /// free too. Taken below the range the system gives outgoing connections (as the default 10808 is):
    /// a port from that range, even checked free, may go to a connection before the core listens on it.
    /// </summary>
    public static int FreeLocalPort()
    {
        while (true)
        {
            var port = Random.Shared.Next(20000, 30000);
            if (IsFree(port) && IsFree(port + (int)EInboundProtocol.api))
            {
                return port;
            }
        }
    }

    private static bool IsFree(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task<bool> IsListeningAsync(int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, ct);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
