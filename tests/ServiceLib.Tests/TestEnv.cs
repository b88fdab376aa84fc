using ServiceLib.Common;
using ServiceLib.Manager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>Gives each test an empty config folder and reloads the shared state from it.</summary>
public static class TestEnv
{
    public static void Fresh()
    {
        // GetConfigPath() is the config folder itself; its parent is the program's (here the tests') folder.
        Directory.Delete(Utils.GetConfigPath(), true);
        AppManager.Instance.InitApp();
    }
}
