/*
 * Tests every server that appears in Locations by timing a TCP connection to it, turns each timing
 * into a row marked working, slow or unreachable, and builds advice from those rows. RunCheckAsync
 * fills CheckRows and CheckAdvice. WorkingRow, RunAdviceAsync, ShowConnErrorAsync and the report
 * preview read those collections afterwards, so they always see the latest run. After a failed
 * connection, ShowConnErrorAsync runs the check and keeps another working server, so
 * ConnErrTryOtherCmd can switch to it. InitCheck must run before the commands are bound, since
 * they start out null.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>The check page (each server tested) and the advice shown when connecting fails.</summary>
public partial class GalvimexHomeViewModel
{
    /// <summary>
    /// Threshold between working and slow: a ping of 299 ms counts as working, while 300 ms or more
    /// counts as slow.
    /// </summary>
    private const int SlowMs = 300;

    private bool _checkRunning;
    private bool _showConnError;
    private string _connErrFailed = string.Empty;
    private string _connErrWorks = string.Empty;
    /// <summary>
    /// Id of the other working server found by the last failed-connect check. It is null when no
    /// other server answered, and then ConnErrTryOtherCmd does nothing.
    /// </summary>
    private string? _connErrWorksId;

    public ObservableCollection<GalvimexCheckRow> CheckRows { get; } = [];
    public ObservableCollection<GalvimexAdvice> CheckAdvice { get; } = [];

    /// <summary>Runs an advice's action: switch, refresh or report.</summary>
    public ReactiveCommand<string, RxVoid> CheckAdviceCmd { get; private set; } = null!;

    /// <summary>CheckAdviceCmd under the name the advice banners bind.</summary>
    public ReactiveCommand<string, RxVoid> BannerActionCommand => CheckAdviceCmd;

    /// <summary>Connects to the server the check found working.</summary>
    public ReactiveCommand<RxVoid, RxVoid> ConnErrTryOtherCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> ConnErrDismissCmd { get; private set; } = null!;

    public bool CheckRunning { get => _checkRunning; private set => this.RaiseAndSetIfChanged(ref _checkRunning, value); }
    /// <summary>
    /// Computed from the rows, so RunCheckAsync raises its change by hand after filling them.
    /// </summary>
    public bool CheckHasResults => CheckRows.Count > 0;

    public bool ShowConnError
    {
        get => _showConnError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _showConnError, value);
            // RefreshStatus runs on every set, even when the value did not change, so each show or
            // hide of the error sheet triggers it.
            RefreshStatus();
        }
    }

    /// <summary>
    /// Derived from ConnErrFailed, so whoever sets ConnErrFailed must also raise this name, as
    /// ShowConnErrorAsync does.
    /// </summary>
    public string ConnErrTitle => $"Не удалось подключиться к «{ConnErrFailed}»";
    public string ConnErrFailed { get => _connErrFailed; private set => this.RaiseAndSetIfChanged(ref _connErrFailed, value); }

    /// <summary>A server that answered the check; empty when none did.</summary>
    public string ConnErrWorks { get => _connErrWorks; private set => this.RaiseAndSetIfChanged(ref _connErrWorks, value); }

    private void InitCheck()
    {
        CheckAdviceCmd = ReactiveCommand.CreateFromTask<string>(RunAdviceAsync);
        ConnErrTryOtherCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            // The sheet is hidden first, then the server is selected, and only after that does
            // connecting start.
            if (_connErrWorksId is { } id)
            {
                HideConnError();
                await SelectCountryAsync(id);
                await ConnectAsync(false, false);
            }
        });
        ConnErrDismissCmd = ReactiveCommand.Create(HideConnError);
    }

    /// <summary>Tests each server by opening a connection to it, and lists the results with advice.</summary>
    private async Task RunCheckAsync()
    {
        CheckRunning = true;
        // Only profiles whose IndexId also appears in Locations are tested, and the rows keep
        // AppManager's profile order.
        var profiles = AppManager.Instance.Profiles.Where(t => Locations.Any(l => l.Id == t.IndexId)).ToList();
        // All pings run at once. Task.WhenAll returns results in input order, so pings[i] belongs
        // to profiles[i]. A negative result means no answer, as CheckRow reads it.
        var pings = await Task.WhenAll(profiles.Select(p => GalvimexProbe.TcpPingAsync(p.Address, p.Port)));
        // The rows are cleared only after every ping has finished, so the previous results stay
        // visible while the check runs.
        CheckRows.Clear();
        for (var i = 0; i < profiles.Count; i++)
        {
            CheckRows.Add(CheckRow(profiles[i], pings[i]));
        }
        CheckAdvice.Clear();
        var working = WorkingRow();
        // Switching is advised when nothing is connected, or when the working server differs from
        // the chosen one. If the chosen server is connected and working, no switch advice is
        // added.
        if (working != null && (!IsConnected || working.Id != _config!.IndexId))
        {
            CheckAdvice.Add(new GalvimexAdvice("switch", $"Сервер «{working.Title}» отвечает — подключитесь к нему.", "Подключить"));
        }
        // With no working row, refresh advice takes the place of switch advice. The report advice
        // is always added last.
        if (working == null)
        {
            CheckAdvice.Add(new GalvimexAdvice("refresh", "Ни один сервер не отвечает как следует. Обновите список серверов.", "Обновить"));
        }
        CheckAdvice.Add(new GalvimexAdvice("report", "Не помогло? Сообщите о проблеме — приложим результаты проверки.", "Написать"));
        this.RaisePropertyChanged(nameof(CheckHasResults));
        CheckRunning = false;
    }

    /// <summary>The working server to offer: the chosen one when it works, else the first that does.</summary>
    private GalvimexCheckRow? WorkingRow() => CheckRows.Where(t => t.IsOk).OrderBy(t => t.Id == _config!.IndexId ? 0 : 1).FirstOrDefault();

    /// <summary>
    /// Maps one ping to a row. Any negative value gives ✕ and "no answer". A value of 450 gives !
    /// and "450 мс". A value of 120 gives ✓. Each branch sets a different pattern of the three
    /// trailing booleans.
    /// </summary>
    private static GalvimexCheckRow CheckRow(ProfileItem p, int ms)
    {
        var protocol = p.ConfigType.ToString();
        return ms < 0 ? new GalvimexCheckRow(p.IndexId, "✕", p.Remarks, protocol, "нет ответа", "Сервер не отвечает: он недоступен или его блокируют.", false, false, true)
            : ms >= SlowMs ? new GalvimexCheckRow(p.IndexId, "!", p.Remarks, protocol, $"{ms} мс", "Отвечает медленно: сайты будут открываться с задержкой.", false, true, false)
            : new GalvimexCheckRow(p.IndexId, "✓", p.Remarks, protocol, $"{ms} мс", "Работает.", true, false, false);
    }

    private async Task RunAdviceAsync(string actionId)
    {
        // Unknown action ids match no case and do nothing.
        switch (actionId)
        {
            case "switch":
                if (WorkingRow() is { } ok)
                {
                    await SelectCountryAsync(ok.Id);
                    // When already connected, only the selection is made and no connect call
                    // follows.
                    if (!IsConnected)
                    {
                        await ConnectAsync(false, false);
                    }
                }
                break;
            case "refresh":
                // The check reruns after the refresh, so the rows and advice reflect the new
                // server list.
                await RefreshServersAsync();
                await RunCheckAsync();
                break;
            case "report":
                await OpenReportAsync("check");
                break;
        }
    }

    /// <summary>Connecting failed: the check finds whether another server works, for the advice sheet.</summary>
    private async Task ShowConnErrorAsync(ProfileItem failed)
    {
        ConnErrFailed = failed.Remarks;
        // ConnErrTitle is computed from ConnErrFailed, so its change is raised by hand.
        this.RaisePropertyChanged(nameof(ConnErrTitle));
        await RunCheckAsync();
        // Unlike WorkingRow, this skips the server that just failed, even if its ping succeeded,
        // and takes the first other working row.
        var works = CheckRows.FirstOrDefault(t => t.IsOk && t.Id != failed.IndexId);
        _connErrWorksId = works?.Id;
        ConnErrWorks = works?.Title ?? string.Empty;
        // Set last, after ConnErrWorks, so the sheet opens with its answer already filled in.
        ShowConnError = true;
    }

    private void HideConnError()
    {
        ShowConnError = false;
    }
}
