/*
 * Builds and sends a problem report. The sheet opens with topic chips, empty text and, when opened
 * from the check page with results present, the latest check rows. ReportPreview assembles the
 * exact text that is both copied and sent. It draws on the selected topics, the text, the status
 * line, the check rows and, optionally, a serialized config whose token and saved account are
 * cleared. As with the pay sheet, one stage string drives computed flags raised together by
 * SetReportStage. Every edit calls RaiseReport so the send state and preview recompute. Sending
 * goes through TerService and ends in sent, offline, or back in editing with the error shown.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>Report a problem: topics, text, optionally this device's config and the check, sent to the TER service.</summary>
public partial class GalvimexHomeViewModel
{
    /// <summary>
    /// The id is sent to the service as the topic key. The title is what the chip and the preview
    /// show.
    /// </summary>
    private static readonly (string Id, string Title)[] ReportTopics =
    [
        ("no-connect", "Не подключается"),
        ("slow", "Медленно работает"),
        ("sites", "Не открываются сайты"),
        ("pay", "Оплата"),
        ("other", "Другое"),
    ];

    /// <summary>
    /// ReportBot is not listed here, because it depends on sign-in rather than on the stage.
    /// SetReportStage raises it separately.
    /// </summary>
    private static readonly string[] ReportFlags = [nameof(ShowReport), nameof(ReportEditing), nameof(ReportSending), nameof(ReportSent), nameof(ReportOffline), nameof(ReportCanSend), nameof(ReportPreview)];

    private string _reportStage = string.Empty;
    /// <summary>
    /// Name of the page the sheet was opened from, written into the preview. It is "home" until the
    /// sheet is first opened.
    /// </summary>
    private string _reportPage = "home";
    private string _reportText = string.Empty;
    private bool _reportAttach;
    private bool _reportHasCheck;
    private string _reportError = string.Empty;

    public ReactiveCommand<RxVoid, RxVoid> ReportOpenCmd { get; private set; } = null!;

    /// <summary>Selects or clears a topic by its id.</summary>
    public ReactiveCommand<string, RxVoid> ReportPickChipCmd { get; private set; } = null!;

    /// <summary>ReportPickChipCmd under the name the topic chips bind.</summary>
    public ReactiveCommand<string, RxVoid> SelectChipCommand => ReportPickChipCmd;

    /// <summary>Runs the check and adds its results to the report.</summary>
    public ReactiveCommand<RxVoid, RxVoid> ReportRunCheckCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> ReportCopyCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportSendCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> ReportCloseCmd { get; private set; } = null!;

    /// <summary>The report's text for the clipboard.</summary>
    public EventChannel<string> ReportCopyRequested { get; } = new();

    public ObservableCollection<GalvimexChoiceRow> ReportChips { get; } = [];

    public bool ShowReport => _reportStage.IsNotEmpty();
    /// <summary>
    /// The offline stage keeps the editor open, so the report can still be edited, copied or sent
    /// again.
    /// </summary>
    public bool ReportEditing => _reportStage is "editing" or "offline";
    public bool ReportSending => _reportStage == "sending";
    public bool ReportSent => _reportStage == "sent";

    /// <summary>The service could not be reached; the report can still be copied.</summary>
    public bool ReportOffline => _reportStage == "offline";

    /// <summary>Signed out, the answer comes through the bot rather than the support chat.</summary>
    public bool ReportBot => !TerService.SignedIn;

    /// <summary>
    /// Sending needs at least one selected topic or some text.
    /// </summary>
    public bool ReportCanSend => ReportEditing && (ReportChips.Any(t => t.IsSelected) || ReportText.IsNotEmpty());

    public string ReportText
    {
        get => _reportText;
        set
        {
            // Both derived properties are raised after every change to the text.
            this.RaiseAndSetIfChanged(ref _reportText, value);
            RaiseReport();
        }
    }

    /// <summary>Attach this device's config (without the session).</summary>
    public bool ReportAttach
    {
        get => _reportAttach;
        set
        {
            this.RaiseAndSetIfChanged(ref _reportAttach, value);
            RaiseReport();
        }
    }

    public bool ReportHasCheck { get => _reportHasCheck; private set => this.RaiseAndSetIfChanged(ref _reportHasCheck, value); }
    public string ReportError { get => _reportError; private set => this.RaiseAndSetIfChanged(ref _reportError, value); }

    /// <summary>Exactly what is sent: topics, text, the program and system, the state, the check and the config.</summary>
    public string ReportPreview
    {
        get
        {
            var sb = new StringBuilder();
            // The first line lists the selected topic labels separated by commas, and is left bare
            // when none are picked.
            sb.AppendLine($"Темы: {string.Join(", ", ReportChips.Where(t => t.IsSelected).Select(t => t.Label))}");
            sb.AppendLine(ReportText.TrimEx());
            sb.AppendLine("—");
            sb.AppendLine($"TER {Utils.GetVersionInfo()}, {RuntimeInformation.OSDescription}");
            // The server is looked up in Locations by the configured IndexId, with a dash when it
            // is not found there.
            sb.AppendLine($"Экран: {_reportPage}; {StatusText}; сервер: {Locations.FirstOrDefault(t => t.Id == _config!.IndexId)?.Name ?? "—"}; протокол: {ProtocolChipText}");
            // The rows come from the latest check run, whichever action started it, not from a
            // snapshot taken when the sheet opened.
            if (ReportHasCheck)
            {
                sb.AppendLine("Проверка:");
                foreach (var row in CheckRows)
                {
                    sb.AppendLine($"{row.Mark} {row.Title} {row.Subtitle} {row.PingText}");
                }
            }
            if (ReportAttach)
            {
                // The session and the kept account stay out of what leaves the device.
                var config = JsonUtils.DeepCopy(_config!);
                config.Galvimex.Token = null;
                config.Galvimex.SavedAccount = null;
                sb.AppendLine("Настройки:");
                sb.AppendLine(JsonUtils.Serialize(config));
            }
            // The trailing newline is trimmed, so copying and sending carry the same text.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Opens the report sheet from a page; from the check page the check's results come along.</summary>
    public Task OpenReportAsync(string page)
    {
        _reportPage = page;
        ReportText = string.Empty;
        ReportError = string.Empty;
        // When the sheet is opened from another page, earlier check rows are left out until
        // ReportRunCheckCmd runs.
        ReportHasCheck = page == "check" && CheckHasResults;
        ReportChips.Clear();
        // The chips are rebuilt on each open, which clears any topics picked before.
        foreach (var (id, title) in ReportTopics)
        {
            ReportChips.Add(new GalvimexChoiceRow(id, title, string.Empty, PickChipAsync));
        }
        SetReportStage("editing");
        return Task.CompletedTask;
    }

    private void InitReport()
    {
        // Opens for whatever page _page currently holds.
        ReportOpenCmd = ReactiveCommand.CreateFromTask(() => OpenReportAsync(_page));
        ReportPickChipCmd = ReactiveCommand.CreateFromTask<string>(PickChipAsync);
        ReportRunCheckCmd = ReactiveCommand.CreateFromTask(async () =>
        {
            await RunCheckAsync();
            // Set after the run, so the rows are included even when the sheet was not opened from
            // the check page.
            ReportHasCheck = true;
            RaiseReport();
        });
        // Publishes exactly the text that sending would carry.
        ReportCopyCmd = ReactiveCommand.Create(() => ReportCopyRequested.Publish(ReportPreview));
        ReportSendCmd = ReactiveCommand.CreateFromTask(SendReportAsync);
        ReportCloseCmd = ReactiveCommand.Create(() => SetReportStage(string.Empty));
    }

    private Task PickChipAsync(string id)
    {
        if (ReportChips.FirstOrDefault(t => t.Key == id) is { } chip)
        {
            // Toggles the chip, unlike the pay sheet's single-choice Pick, so several topics can
            // be selected at once.
            chip.IsSelected = !chip.IsSelected;
            RaiseReport();
        }
        return Task.CompletedTask;
    }

    private async Task SendReportAsync()
    {
        // With neither a topic nor any text, a hint is shown and the stage stays unchanged.
        if (!ReportCanSend)
        {
            ReportError = "Выберите тему или опишите проблему.";
            return;
        }
        ReportError = string.Empty;
        SetReportStage("sending");
        // Topic keys are joined with bare commas, while the preview joins the labels with comma
        // and space.
        var topics = string.Join(",", ReportChips.Where(t => t.IsSelected).Select(t => t.Key));
        // The preview is rebuilt here from the current state, so the text sent matches what the
        // sheet shows.
        var result = await TerService.SendReportAsync(topics, ReportText.TrimEx(), ReportPreview);
        // Any error returned is shown, including alongside the offline stage.
        if (result.Error != null)
        {
            ReportError = result.Error;
        }
        // Ok takes priority over Offline. A failure that is not offline returns to editing, with
        // the error shown.
        SetReportStage(result.Ok ? "sent" : result.Offline ? "offline" : "editing");
    }

    private void SetReportStage(string stage)
    {
        _reportStage = stage;
        foreach (var name in ReportFlags)
        {
            this.RaisePropertyChanged(name);
        }
        // Refreshed on every stage change, since sign-in can change while the sheet is closed.
        this.RaisePropertyChanged(nameof(ReportBot));
    }

    private void RaiseReport()
    {
        this.RaisePropertyChanged(nameof(ReportCanSend));
        this.RaisePropertyChanged(nameof(ReportPreview));
    }
}
