using System.Diagnostics;

namespace ServiceLib.Common;

public static class ProcUtils
{
    /// <summary>Opens a file, folder or URL with the system's default handler.</summary>
    public static void ProcessStart(string fileName, string arguments = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"ProcessStart {fileName}", ex);
        }
    }
}
