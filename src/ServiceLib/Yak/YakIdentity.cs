using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ServiceLib.Common;

namespace ServiceLib.Yak;

/// <summary>The id of this device as the service's device list knows it.</summary>
public static class YakIdentity
{
    private static readonly Lazy<string> _hwid = new(MakeHwid);

    /// <summary>The same on every start of this machine: derived from the OS's machine id.</summary>
    public static string Hwid => _hwid.Value;

    private static string MakeHwid()
    {
        var id = MachineId();
        if (id.IsNullOrEmpty())
        {
            // No machine id from the OS: a random one, kept in the settings, stands in for it.
            var settings = YakSettings.Instance;
            if (settings.DeviceId.IsNullOrEmpty())
            {
                settings.DeviceId = Utils.GetGuid();
                settings.Save();
            }
            id = settings.DeviceId;
        }
        // Hashed, so the service never sees the OS's own id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("yak:" + id.Trim()));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    private static string? MachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            if (OperatingSystem.IsMacOS())
            {
                using var proc = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                });
                var output = proc?.StandardOutput.ReadToEnd() ?? "";
                proc?.WaitForExit();
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                return line?.Split('"', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(s => s.Trim().Length > 0);
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakIdentity", ex);
        }
        return null;
    }
}
