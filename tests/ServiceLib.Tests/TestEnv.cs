using ServiceLib.Common;
using ServiceLib.Manager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>Gives each test an empty config folder and reloads the shared state from it.</summary>
public static class TestEnv
{
    public static void Fresh()
    {
        // GetConfigPath() is the config folder itself (it creates it), not a path inside it.
        Directory.Delete(Utils.GetConfigPath(), true);
        AppManager.Instance.InitApp();
    }
}
