using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>
/// Installs a downloaded release by handing it to the system, and on macOS confirms that the
/// updated bundle started.
/// </summary>
public static class GalvimexUpdater
{
    private const string PendingFileName = "update-pending.txt";

    /// <summary>The .app bundle the program runs from (macOS); null elsewhere.</summary>
    public static string? CurrentBundle()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        var dir = AppContext.BaseDirectory;
        var end = dir.IndexOf(".app/", StringComparison.Ordinal);
        return end < 0 ? null : dir[..(end + 4)];
    }

    /// <summary>Keeps the package and opens it with the system's installer; the program then quits for it.</summary>
    public static void Install(string version, string fileName, byte[] package)
    {
        var dir = Path.Combine(Utils.GetConfigPath(), "update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        File.WriteAllBytes(path, package);
        File.WriteAllText(Utils.GetConfigPath(PendingFileName), version);
        ProcUtils.ProcessStart(path);
    }

    /// <summary>After an update, logs whether the version that started is the one installed, once.</summary>
    public static void ConfirmMacStartup(string bundle, string versionInfo)
    {
        var pending = Utils.GetConfigPath(PendingFileName);
        if (!File.Exists(pending))
        {
            return;
        }
        var version = File.ReadAllText(pending).Trim();
        Logging.SaveLog(versionInfo.StartsWith(version, StringComparison.Ordinal)
            ? $"TER update: {version} started from {bundle}"
            : $"TER update: expected {version}, started {versionInfo} from {bundle}");
        File.Delete(pending);
    }
}
