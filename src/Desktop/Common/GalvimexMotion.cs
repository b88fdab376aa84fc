/*
 * Decides whether the UI should reduce motion. Setting TER_REDUCE_MOTION to 1 turns Reduced on at
 * startup. Otherwise DetectOnce runs one background check of the OS setting, either the macOS
 * universalaccess reduceMotion default or the Windows client-area animation flag, and writes the
 * result into the volatile Reduced field.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace v2rayN.Desktop.Common;

internal static class GalvimexMotion
{
    public static volatile bool Reduced = Environment.GetEnvironmentVariable("TER_REDUCE_MOTION") == "1";
    private static int _detected;
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

    public static void DetectOnce()
    {
        // Interlocked.Exchange lets only the first caller through, even when calls race; an
        // exception in the check leaves Reduced unchanged.
        if (Reduced || Interlocked.Exchange(ref _detected, 1) == 1)
        {
            return;
        }
        Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    Reduced = MacReduceMotion();
                }
                else if (OperatingSystem.IsWindows())
                {
                    Reduced = WindowsAnimationsOff();
                }
            }
            catch
            {
            }
        });
    }

    private static bool MacReduceMotion()
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "/usr/bin/defaults",
            ArgumentList = { "read", "com.apple.universalaccess", "reduceMotion" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        });
        if (process is null)
        {
            return false;
        }
        var stdout = process.StandardOutput.ReadToEnd();
        // After reading stdout, a process still running after 2000 ms is killed, and motion counts
        // as not reduced.
        if (!process.WaitForExit(2000))
        {
            try
            {
                process.Kill();
            }
            catch
            {
            }
            return false;
        }
        return stdout.Trim() == "1";
    }

    private static bool WindowsAnimationsOff()
    {
        var enabled = true;
        // enabled starts true, so a failed call yields false; the result is true only when the
        // call succeeds and reports animations off.
        return SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0) && !enabled;
    }
}
