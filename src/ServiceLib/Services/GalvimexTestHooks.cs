using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib.Services;

/// <summary>
/// The knobs of a test instance. Each TER_TEST_* value is read only when the process runs with
/// TER_TEST_INSTANCE=1; elsewhere it is as if unset. The tour is read anywhere: its runner checks
/// IsTestInstance and, elsewhere, logs that it ignored it.
/// </summary>
public static class GalvimexTestHooks
{
    public static bool IsTestInstance => Environment.GetEnvironmentVariable("TER_TEST_INSTANCE") == "1";

    /// <summary>The tour script: the "Galvimex:Tour" setting, from the environment (Galvimex__Tour) or the config.</summary>
    public static string? Tour
    {
        get
        {
            var tour = Environment.GetEnvironmentVariable("Galvimex__Tour");
            return tour.IsNotEmpty() ? tour : AppManager.Instance.Config.Galvimex.Tour;
        }
    }

    public static string? Env(string name)
    {
        return IsTestInstance ? Environment.GetEnvironmentVariable(name) : null;
    }
}
