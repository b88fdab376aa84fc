using ServiceLib.Base;
using ServiceLib.Common;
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

    /// <summary>Opens the account service's support page in the browser.</summary>
    public Task OpenCustomerServiceAsync()
    {
        ProcUtils.ProcessStart($"{_config!.PrivateApiItem.ApiUrl.TrimEnd('/')}/support");
        return Task.CompletedTask;
    }
}
