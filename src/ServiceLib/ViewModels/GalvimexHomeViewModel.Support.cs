/*
 * Keeps the support chat in step with the TER service while the page is open. OpenSupportAsync
 * cancels any earlier poll, loads once, and then starts a background loop that reloads every five
 * seconds. LoadSupportAsync and SendSupportAsync both pass the full list the service returns to
 * ShowChat, which appends only the messages past those already shown. The visibility and typing
 * flags have no backing fields, so every change to their inputs must go through RaiseSupport for
 * the view to refresh. InitSupport must run before the two commands are bound, since until then
 * they hold null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>The support chat with the TER service; replies are fetched while the page is on screen.</summary>
public partial class GalvimexHomeViewModel
{
    private static readonly TimeSpan SupportPollEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set by ShowChat after the first successful fetch; until then the chat stays hidden even when
    /// signed in.
    /// </summary>
    private bool _supportLoaded;
    private bool _supportOffline;
    private bool _isSupportLoading;
    /// <summary>
    /// True while a send is awaited: it blocks typing and makes the poll loop skip its rounds.
    /// </summary>
    private bool _supportSending;
    private string _supportInput = string.Empty;
    /// <summary>
    /// Token source of the running poll loop; each open cancels the previous one before replacing
    /// it.
    /// </summary>
    private CancellationTokenSource? _supportCts;

    public ObservableCollection<GalvimexChatMessage> SupportMessages { get; } = [];

    public ReactiveCommand<RxVoid, RxVoid> SendSupportCmd { get; private set; } = null!;
    public ReactiveCommand<RxVoid, RxVoid> RetrySupportCmd { get; private set; } = null!;

    /// <summary>The message being typed.</summary>
    public string SupportInput { get => _supportInput; set => this.RaiseAndSetIfChanged(ref _supportInput, value); }

    /// <summary>
    /// All three must hold: signed in, at least one successful fetch, and the last call not
    /// offline.
    /// </summary>
    public bool SupportChatVisible => TerService.SignedIn && _supportLoaded && !SupportOffline;

    /// <summary>Signed out there is no chat: the page points to the bot.</summary>
    public bool SupportBotVisible => !TerService.SignedIn;

    public bool SupportOffline
    {
        get => _supportOffline;
        private set
        {
            this.RaiseAndSetIfChanged(ref _supportOffline, value);
            // Runs even when the value did not change, so the derived flags are re-raised after
            // every load and send.
            RaiseSupport();
        }
    }

    public bool IsSupportLoading { get => _isSupportLoading; private set => this.RaiseAndSetIfChanged(ref _isSupportLoading, value); }
    public bool SupportCanType => SupportChatVisible && !_supportSending;
    public bool SupportEmpty => SupportChatVisible && SupportMessages.Count == 0;

    /// <summary>
    /// Offline is tested first, so a failed fetch shows the offline text even to a signed-in user.
    /// </summary>
    public string SupportPlaceholder => SupportOffline ? "Нет связи с поддержкой" : SupportBotVisible ? "Войдите, чтобы написать в поддержку" : "Напишите сообщение…";

    private void InitSupport()
    {
        SendSupportCmd = ReactiveCommand.CreateFromTask(SendSupportAsync);
        RetrySupportCmd = ReactiveCommand.CreateFromTask(LoadSupportAsync);
    }

    /// <summary>Loads the chat, then keeps fetching it while the support page is open and on screen.</summary>
    private async Task OpenSupportAsync()
    {
        // Cancel first, so reopening the page stops the old loop instead of running two.
        _supportCts?.Cancel();
        // The loop gets the token of this open, so replacing _supportCts later still stops it
        // through Cancel.
        var cts = _supportCts = new CancellationTokenSource();
        await LoadSupportAsync();
        // Not awaited, so the page opens without waiting on the loop.
        _ = PollSupportAsync(cts.Token);
    }

    private async Task PollSupportAsync(CancellationToken ct)
    {
        // Checked only after each delay, so closing the page ends the loop at most one period
        // later.
        while (!ct.IsCancellationRequested && ShowSupport)
        {
            try
            {
                await Task.Delay(SupportPollEvery, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // No reload while hidden or while a send is awaited; the send's own reply brings the
            // fresh chat.
            if (IsShown && ShowSupport && !_supportSending)
            {
                await LoadSupportAsync();
            }
        }
    }

    private async Task LoadSupportAsync()
    {
        if (!TerService.SignedIn)
        {
            RaiseSupport();
            return;
        }
        // The spinner shows only before the first successful load; later polls refresh without it.
        IsSupportLoading = !_supportLoaded;
        var result = await TerService.GetSupportAsync();
        if (result.Value != null)
        {
            ShowChat(result.Value);
        }
        // Any missing value counts as offline here, while SendSupportAsync goes by result.Offline.
        SupportOffline = result.Value == null;
        IsSupportLoading = false;
    }

    private async Task SendSupportAsync()
    {
        var text = SupportInput.TrimEx();
        if (text.IsNullOrEmpty() || !TerService.SignedIn)
        {
            return;
        }
        // Raised before the await, so the input is disabled while the request is out.
        _supportSending = true;
        RaiseSupport();
        var result = await TerService.SendSupportAsync(text);
        // The later SupportOffline assignment always calls RaiseSupport, and that is what
        // re-enables typing.
        _supportSending = false;
        if (result.Value != null)
        {
            SupportInput = string.Empty;
            ShowChat(result.Value);
        }
        // A message that did not go stays in the box to be sent again.
        SupportOffline = result.Offline;
    }

    /// <summary>Adds what is new since the shown messages (the chat only grows).</summary>
    private void ShowChat(List<TerChatMessage> messages)
    {
        // Fewer messages than shown means the chat was reset, so the list starts over; for example
        // 5 shown and 3 returned clears the list and adds 3. Only counts are compared, so a list
        // of the same length is taken as unchanged.
        if (messages.Count < SupportMessages.Count)
        {
            SupportMessages.Clear();
        }
        foreach (var m in messages.Skip(SupportMessages.Count))
        {
            // The second argument is true for messages not from support. The time is turned local
            // and formatted with invariant culture, so it always reads like 14:05.
            SupportMessages.Add(new GalvimexChatMessage(m.Text, !m.FromSupport, m.Time.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)));
        }
        _supportLoaded = true;
        RaiseSupport();
    }

    private void RaiseSupport()
    {
        // Lists every property computed from the chat state; a new derived property must be added
        // here.
        foreach (var name in new[] { nameof(SupportChatVisible), nameof(SupportBotVisible), nameof(SupportCanType), nameof(SupportEmpty), nameof(SupportPlaceholder) })
        {
            this.RaisePropertyChanged(name);
        }
    }
}
