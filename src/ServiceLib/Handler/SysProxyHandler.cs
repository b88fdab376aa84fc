using System.Diagnostics;
using System.ComponentModel;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;

namespace ServiceLib.Handler;

/// <summary>
/// Sets and clears the OS proxy with the platform's own tool (Windows reg, macOS networksetup, Linux
/// gsettings). Answers AppEvents.SysProxyChangeRequested, the one path of every shell's proxy switch.
/// </summary>
public static class SysProxyHandler
{
    private const string WinKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    // Requests are applied in the order they came, one at a time.
    private static readonly SemaphoreSlim _lock = new(1, 1);

    internal static void Start()
    {
        AppEvents.SysProxyChangeRequested.AsObservable().Subscribe(type => _ = ChangeAsync(type));
    }

    private static async Task ChangeAsync(ESysProxyType type)
    {
        var config = AppManager.Instance.Config;
        // The state is kept at once, so a caller reading the config right after its request sees it.
        config.SystemProxyItem.SysProxyType = type;
        await _lock.WaitAsync();
        try
        {
            await UpdateSysProxy(type);
            await ConfigHandler.SaveConfig(config);
        }
        finally
        {
            _lock.Release();
        }
        AppEvents.SysProxyChanged.Publish(type);
    }

    /// <summary>
    /// ForcedChange points the OS proxy at the local inbound, ForcedClear switches it off; other types
    /// leave the OS alone. False when the tool is missing or fails (logged).
    /// </summary>
    internal static async Task<bool> UpdateSysProxy(ESysProxyType type)
    {
        if (type is not (ESysProxyType.ForcedChange or ESysProxyType.ForcedClear))
        {
            return true;
        }
        var on = type == ESysProxyType.ForcedChange;
        var host = Global.Loopback;
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks).ToString();
        if (Utils.IsWindows())
        {
            return on
                ? await Run("reg", "add", WinKey, "/v", "ProxyServer", "/t", "REG_SZ", "/d", $"{host}:{port}", "/f")
                    && await Run("reg", "add", WinKey, "/v", "ProxyOverride", "/t", "REG_SZ", "/d", "localhost;127.*;<local>", "/f")
                    && await Run("reg", "add", WinKey, "/v", "ProxyEnable", "/t", "REG_DWORD", "/d", "1", "/f")
                : await Run("reg", "add", WinKey, "/v", "ProxyEnable", "/t", "REG_DWORD", "/d", "0", "/f");
        }
        if (Utils.IsMacOS())
        {
            var ok = true;
            foreach (var service in await MacServices())
            {
                ok &= on
                    ? await Run("networksetup", "-setwebproxy", service, host, port)
                        && await Run("networksetup", "-setsecurewebproxy", service, host, port)
                        && await Run("networksetup", "-setsocksfirewallproxy", service, host, port)
                    : await Run("networksetup", "-setwebproxystate", service, "off")
                        && await Run("networksetup", "-setsecurewebproxystate", service, "off")
                        && await Run("networksetup", "-setsocksfirewallproxystate", service, "off");
            }
            return ok;
        }
        const string schema = "org.gnome.system.proxy";
        if (!on)
        {
            return await Run("gsettings", "set", schema, "mode", "none");
        }
        foreach (var kind in new[] { "http", "https", "socks" })
        {
            if (!await Run("gsettings", "set", $"{schema}.{kind}", "host", host)
                || !await Run("gsettings", "set", $"{schema}.{kind}", "port", port))
            {
                return false;
            }
        }
        return await Run("gsettings", "set", schema, "mode", "manual");
    }

    /// <summary>The network services macOS lists, without the disabled ones (marked with *).</summary>
    private static async Task<List<string>> MacServices()
    {
        var (_, output) = await Exec("networksetup", ["-listallnetworkservices"]);
        // The first line explains the asterisk.
        return output.Split('\n', StringSplitOptions.TrimEntries).Skip(1).Where(t => t.IsNotEmpty() && !t.StartsWith('*')).ToList();
    }

    private static async Task<bool> Run(string tool, params string[] args)
    {
        return (await Exec(tool, args)).Ok;
    }

    /// <summary>Runs the tool and waits for it; not ok (logged) when it is missing or exits with an error.</summary>
    private static async Task<(bool Ok, string Output)> Exec(string tool, string[] args)
    {
        var info = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        try
        {
            using var process = Process.Start(info)!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                Logging.SaveLog($"SysProxy: {tool} {args.FirstOrDefault()} exited with {process.ExitCode}");
            }
            return (process.ExitCode == 0, output);
        }
        catch (Win32Exception ex)
        {
            Logging.SaveLog($"SysProxy: {tool} is missing, the OS proxy is left as it is ({ex.Message})");
            return (false, string.Empty);
        }
    }
}
