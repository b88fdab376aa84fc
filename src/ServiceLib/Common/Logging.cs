namespace ServiceLib.Common;

/// <summary>Appends lines to a daily log file in the program's log folder.</summary>
public static class Logging
{
    private static readonly Lock _lock = new();

    public static void SaveLog(string strContent)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {strContent}{Environment.NewLine}";
        try
        {
            lock (_lock)
            {
                File.AppendAllText(Utils.GetLogPath($"{DateTime.Now:yyyy-MM-dd}.txt"), line);
            }
        }
        catch
        {
            // Logging must never take the caller down.
        }
    }

    public static void SaveLog(string strTitle, Exception ex)
    {
        SaveLog($"{strTitle}: {ex}");
    }
}
