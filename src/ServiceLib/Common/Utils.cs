using System.Reflection;

namespace ServiceLib.Common;

public static class Utils
{
    /// <summary>The folder the program runs from; config and logs live below it.</summary>
    public static string StartupPath()
    {
        return AppContext.BaseDirectory;
    }

    public static string GetConfigPath(string filename = "")
    {
        var dir = Path.Combine(StartupPath(), Global.ConfigDir);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, filename);
    }

    public static string GetLogPath(string filename = "")
    {
        var dir = Path.Combine(StartupPath(), Global.LogDir);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, filename);
    }

    public static string GetVersion(bool blFull = true)
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = asm.GetName().Version?.ToString(3) ?? "0.0.0";
        return blFull ? $"{asm.GetName().Name} - V{version}" : version;
    }

    /// <summary>The version number alone, e.g. 1.0.0; callers put the "v" before it where they want one.</summary>
    public static string GetDisplayVersion()
    {
        return GetVersion(false);
    }

    public static string GetVersionInfo()
    {
        return $"{GetVersion(false)} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";
    }

    public static bool IsWindows()
    {
        return OperatingSystem.IsWindows();
    }

    public static bool IsMacOS()
    {
        return OperatingSystem.IsMacOS();
    }

    /// <summary>Bytes as a short human figure, e.g. 1.5 MB; in other unit names and number format where given.</summary>
    public static string HumanFy(long amount, string[]? units = null, IFormatProvider? numbers = null)
    {
        units ??= ["B", "KB", "MB", "GB", "TB"];
        double value = amount;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value.ToString(unit == 0 ? "0" : "0.#", numbers)} {units[unit]}";
    }

    public static List<string>? String2List(string? strContent)
    {
        if (strContent.IsNullOrEmpty())
        {
            return null;
        }
        return strContent.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    public static string List2String(List<string>? lst)
    {
        return lst == null ? string.Empty : string.Join(",", lst);
    }

    public static string GetGuid()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>Decodes standard or URL-safe base64, with or without padding; null when it is not base64.</summary>
    public static string? Base64Decode(string? plainText)
    {
        if (plainText.IsNullOrEmpty())
        {
            return null;
        }
        var text = plainText.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "");
        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
        try
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>A loopback TCP port free at the moment of asking.</summary>
    public static int GetFreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
