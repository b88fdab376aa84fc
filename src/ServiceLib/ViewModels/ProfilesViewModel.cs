using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// The server list of the classic window, and the program's update check (run once when it is
/// made), which the modern shell shows as its update banner.
/// </summary>
public class ProfilesViewModel : MyReactiveObject
{
    private string? _updateStatus;
    private string? _appDownload;

    public ObservableCollection<ProfileItemModel> ProfileItems { get; } = [];

    /// <summary>Result of the last update check for the user; set after <see cref="AppDownload"/>.</summary>
    public string? UpdateStatus
    {
        get => _updateStatus;
        set => this.RaiseAndSetIfChanged(ref _updateStatus, value);
    }

    /// <summary>Download address of a newer release; null when there is none.</summary>
    public string? AppDownload
    {
        get => _appDownload;
        private set => this.RaiseAndSetIfChanged(ref _appDownload, value);
    }

    public ProfilesViewModel()
    {
        _config = AppManager.Instance.Config;
        AppEvents.ProfilesRefreshRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => RefreshServers());
        RefreshServers();
        _ = CheckUpdateAsync();
    }

    public void OpenAppDownload()
    {
        if (AppDownload.IsNotEmpty())
        {
            ProcUtils.ProcessStart(AppDownload);
        }
    }

    /// <summary>Asks the service for the latest release and compares it with this program's version.</summary>
    public async Task CheckUpdateAsync()
    {
        var release = await PrivateApiService.Instance.GetLatestRelease(_config!);
        if (release == null || !Version.TryParse(release.Version?.TrimStart('v', 'V'), out var latest))
        {
            AppDownload = null;
            UpdateStatus = "检查更新失败";
            return;
        }

        var newer = latest > Version.Parse(Utils.GetVersion(false)) && release.Url.IsNotEmpty();
        // AppDownload first: watchers of UpdateStatus read it.
        AppDownload = newer ? release.Url : null;
        UpdateStatus = newer ? $"发现新版本 v{latest}" : "已是最新版本";
        if (newer)
        {
            AppEvents.HasUpdateNotified.Publish(true);
        }
    }

    private void RefreshServers()
    {
        var items = AppManager.Instance.ProfileModels(string.Empty, string.Empty).Result ?? [];
        ProfileItems.Clear();
        foreach (var item in items)
        {
            ProfileItems.Add(item);
        }
    }
}
