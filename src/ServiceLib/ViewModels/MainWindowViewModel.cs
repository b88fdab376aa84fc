using ServiceLib.Base;
using ServiceLib.Events;
using ServiceLib.Manager;

namespace ServiceLib.ViewModels;

/// <summary>The classic main window's view model: what the modern shell borrows from it.</summary>
public class MainWindowViewModel : MyReactiveObject
{
    public MainWindowViewModel()
    {
        _config = AppManager.Instance.Config;
    }

    /// <summary>Restarts the core with a freshly written config.</summary>
    public void Reload()
    {
        AppEvents.ReloadRequested.Publish();
    }
}
