using ServiceLib.Common;
using ServiceLib.Manager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>Gives each test an empty config folder and reloads the shared state from it.</summary>
public static class TestEnv
{
    public static void Fresh()
    {
        var dir = Utils.GetConfigPath();
        Directory.Delete(dir, true);
        AppManager.Instance.InitApp();
    }
}
