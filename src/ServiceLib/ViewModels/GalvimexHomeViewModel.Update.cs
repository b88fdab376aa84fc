/*
 * Runs the update flow. CheckUpdateAsync asks the service for the latest release and compares it
 * with the running version. A newer release is kept in _release and shown as a banner. The sheet's
 * state is one stage string: empty, available, busy, manual or failed. The boolean flags read that
 * string, and it changes only through SetUpdateStage so that they are raised together.
 * UpdateNowAsync opens the release page when there is no package URL. Otherwise it downloads the
 * package, hands it to GalvimexUpdater.Install and publishes QuitForUpdateRequested so the app
 * exits for the installer. InitUpdate must run before the commands are bound.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>Updates: release info from the TER service, the banner and sheet, download and quit for the installer.</summary>
public partial class GalvimexHomeViewModel
{
    /// <summary>
    /// Every property read from _updateStage; a new stage flag must be listed here or the view will
    /// not see it change.
    /// </summary>
    private static readonly string[] UpdateFlags = [nameof(ShowUpdateSheet), nameof(UpdateAvailableStage), nameof(UpdateBusyStage), nameof(UpdateManualStage), nameof(UpdateFailedStage)];

    /// <summary>
    /// Set only when a check finds a newer version; putting the release off does not clear it.
    /// </summary>
    private TerRelease? _release;
    private bool _showUpdateBanner;
    private string _updateStage = string.Empty;
    private string _updateStatusText = string.Empty;
    private string _updateCheckResult = string.Empty;

    public ReactiveCommand<RxVoid, RxVoid> UpdateCheckCmd { get; private set; } = null!;

    /// <summary>Downloads and installs the release (or, with no package for this system, opens its page).</summary>
    public ReactiveCommand<RxVoid, RxVoid> UpdateNowCmd { get; private set; } = null!;

    /// <summary>Puts the release off: the banner and the sheet go until the next check.</summary>
    public ReactiveCommand<RxVoid, RxVoid> UpdateLaterCmd { get; private set; } = null!;

    /// <summary>Opens the update sheet from the banner.</summary>
    public ReactiveCommand<RxVoid, RxVoid> UpdateOpenCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> UpdateCloseCmd { get; private set; } = null!;

    public bool ShowUpdateBanner { get => _showUpdateBanner; private set => this.RaiseAndSetIfChanged(ref _showUpdateBanner, value); }
    /// <summary>
    /// Not raised on its own: CheckUpdateAsync raises it after setting _release.
    /// </summary>
    public string UpdateBannerText => _release == null ? string.Empty : $"Доступна новая версия TER {_release.Version}";
    /// <summary>
    /// An empty stage means the sheet is closed.
    /// </summary>
    public bool ShowUpdateSheet => _updateStage.IsNotEmpty();
    public bool UpdateAvailableStage => _updateStage == "available";
    public bool UpdateBusyStage => _updateStage == "busy";

    /// <summary>No package for this system: the release is downloaded from its page by hand.</summary>
    public bool UpdateManualStage => _updateStage == "manual";

    public bool UpdateFailedStage => _updateStage == "failed";
    public string UpdateStatusText { get => _updateStatusText; private set => this.RaiseAndSetIfChanged(ref _updateStatusText, value); }

    /// <summary>What the last check found, for the settings page.</summary>
    public string UpdateCheckResult { get => _updateCheckResult; private set => this.RaiseAndSetIfChanged(ref _updateCheckResult, value); }

    /// <summary>Install a found release without asking; kept in the config.</summary>
    public bool AutoUpdate
    {
        get => _config!.Galvimex.AutoUpdate;
        set
        {
            _config!.Galvimex.AutoUpdate = value;
            this.RaisePropertyChanged();
            // The config is saved without waiting for the write to finish.
            _ = SaveConfigAsync();
        }
    }

    private void InitUpdate()
    {
        UpdateCheckCmd = ReactiveCommand.CreateFromTask(CheckUpdateAsync);
        UpdateNowCmd = ReactiveCommand.CreateFromTask(UpdateNowAsync);
        UpdateLaterCmd = ReactiveCommand.Create(() =>
        {
            ShowUpdateBanner = false;
            SetUpdateStage(string.Empty);
        });
        UpdateOpenCmd = ReactiveCommand.Create(() =>
        {
            if (_release != null)
            {
                // With no package URL the sheet opens at the manual stage instead of offering the
                // install.
                SetUpdateStage(_release.Url.IsNullOrEmpty() ? "manual" : "available");
            }
        });
        UpdateCloseCmd = ReactiveCommand.Create(() => SetUpdateStage(string.Empty));
    }

    private void SetUpdateStage(string stage)
    {
        _updateStage = stage;
        foreach (var name in UpdateFlags)
        {
            this.RaisePropertyChanged(name);
        }
    }

    private async Task CheckUpdateAsync()
    {
        UpdateCheckResult = "Проверяем…";
        var result = await TerService.GetReleaseAsync();
        if (result.Value == null)
        {
            // Offline results get a fixed message; other failures show the service's error text.
            UpdateCheckResult = result.Offline ? "Не удалось проверить: нет связи с сервисом." : $"Не удалось проверить: {result.Error}";
            return;
        }
        var current = Utils.GetVersion(false);
        // If either version fails to parse, IsNewer is false and the check reports the user as up
        // to date.
        if (!IsNewer(result.Value.Version, current))
        {
            UpdateCheckResult = $"У вас последняя версия ({current}).";
            return;
        }
        _release = result.Value;
        this.RaisePropertyChanged(nameof(UpdateBannerText));
        // The settings page shows the same text as the banner.
        UpdateCheckResult = UpdateBannerText;
        ShowUpdateBanner = true;
        // Only releases with a package install on their own; a manual release never opens its page
        // without a click.
        if (AutoUpdate && _release.Url.IsNotEmpty())
        {
            await UpdateNowAsync();
        }
    }

    private static bool IsNewer(string offered, string current)
    {
        // A leading lowercase v is dropped, then components are compared in order. For example
        // "v1.10.0" against "1.9.5" gives true. "1.4.0" against "1.4" also gives true, since
        // Version ranks a missing component below 0.
        return Version.TryParse(offered.TrimStart('v'), out var a) && Version.TryParse(current.TrimStart('v'), out var b) && a > b;
    }

    private async Task UpdateNowAsync()
    {
        // Nothing found by a check yet, so there is nothing to install.
        if (_release == null)
        {
            return;
        }
        if (_release.Url.IsNullOrEmpty())
        {
            SetUpdateStage("manual");
            if (_release.Page.IsNotEmpty())
            {
                ProcUtils.ProcessStart(_release.Page);
            }
            return;
        }
        SetUpdateStage("busy");
        UpdateStatusText = $"Загружаем TER {_release.Version}…";
        var package = await TerService.DownloadAsync(_release.Url);
        // An empty body counts as a failed download; the sheet stays open at the failed stage with
        // the message.
        if (package == null || package.Length == 0)
        {
            UpdateStatusText = "Не удалось загрузить обновление. Попробуйте ещё раз.";
            SetUpdateStage("failed");
            return;
        }
        // LocalPath leaves out any query, so ".../download/ter-1.4.0.zip?x=1" gives
        // "ter-1.4.0.zip"; a path ending in a slash gives an empty name and the fallback.
        var name = Path.GetFileName(new Uri(_release.Url).LocalPath);
        GalvimexUpdater.Install(_release.Version, name.IsNullOrEmpty() ? "ter-update" : name, package);
        UpdateStatusText = "Обновление загружено: TER закроется, чтобы установить его.";
        // The stage stays busy while the app shuts down for the installer.
        QuitForUpdateRequested.Publish();
    }
}
