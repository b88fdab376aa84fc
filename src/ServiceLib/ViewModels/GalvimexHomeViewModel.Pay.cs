/*
 * Drives the pay sheet from a single stage string. Each visible state is a boolean computed from
 * that string, and SetPayStage raises all of them together so the panels switch at once. Opening
 * loads plans and methods from TerService, unless the user is signed out, which goes straight to
 * the bot stage. Starting a payment either completes at once or opens the returned link and polls
 * every two seconds until the service reports it paid. A single CancellationTokenSource is shared
 * by that poll and by the cancel and close commands. A paid result refreshes the account and then
 * the subscription.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// Pay, top up and renew: plans and methods from the TER service, a started payment opened in the
/// browser and waited on until the service reports it paid.
/// </summary>
public partial class GalvimexHomeViewModel
{
    private static readonly TimeSpan PayPollEvery = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Lists every stage-derived property. A new stage flag must be added here, or its change will
    /// not be raised.
    /// </summary>
    private static readonly string[] PayFlags = [nameof(ShowPay), nameof(PayLoading), nameof(PayBot), nameof(PayOffline), nameof(PayError), nameof(PayReady), nameof(PayWaiting), nameof(PayDone), nameof(PayProblem)];

    /// <summary>
    /// Empty means the sheet is closed. The other values used are loading, bot, offline, error,
    /// ready, waiting, done and problem.
    /// </summary>
    private string _payStage = string.Empty;
    private string _payProblemText = string.Empty;
    private string _payOfferText = string.Empty;
    /// <summary>
    /// Belongs to the current poll. A new payment cancels it before replacing it, and both cancel
    /// and close cancel it.
    /// </summary>
    private CancellationTokenSource? _payCts;

    public ReactiveCommand<RxVoid, RxVoid> PayOpenCmd { get; private set; } = null!;

    /// <summary>Starts the chosen plan with the chosen method (signed out: opens the bot to pay there).</summary>
    public ReactiveCommand<RxVoid, RxVoid> PayStartCmd { get; private set; } = null!;

    /// <summary>Stops waiting for a started payment; the payment itself stays with the service.</summary>
    public ReactiveCommand<RxVoid, RxVoid> PayCancelWaitCmd { get; private set; } = null!;

    public ReactiveCommand<RxVoid, RxVoid> PayCloseCmd { get; private set; } = null!;

    /// <summary>Renew from the popover or the plan line: the same pay sheet.</summary>
    public ReactiveCommand<RxVoid, RxVoid> RenewCmd => PayOpenCmd;

    public ObservableCollection<GalvimexChoiceRow> PayPlans { get; } = [];
    public ObservableCollection<GalvimexChoiceRow> PayMethods { get; } = [];

    public bool ShowPay => _payStage.IsNotEmpty();
    public bool PayLoading => _payStage == "loading";
    public bool PayBot => _payStage == "bot";
    public bool PayOffline => _payStage == "offline";
    public bool PayError => _payStage == "error";
    public bool PayReady => _payStage == "ready";
    public bool PayWaiting => _payStage == "waiting";
    public bool PayDone => _payStage == "done";

    /// <summary>The service refused the payment; PayProblemText says why.</summary>
    public bool PayProblem => _payStage == "problem";

    public string PayProblemText { get => _payProblemText; private set => this.RaiseAndSetIfChanged(ref _payProblemText, value); }
    public bool PayHasOffer => _payOfferText.IsNotEmpty();
    public string PayOfferText => _payOfferText;

    private void InitPay()
    {
        PayOpenCmd = ReactiveCommand.CreateFromTask(OpenPayAsync);
        PayStartCmd = ReactiveCommand.CreateFromTask(StartPayAsync);
        PayCancelWaitCmd = ReactiveCommand.Create(() =>
        {
            // Cancelling ends the poll loop. The stage returns to ready, so another payment can be
            // started.
            _payCts?.Cancel();
            SetPayStage("ready");
        });
        PayCloseCmd = ReactiveCommand.Create(() =>
        {
            _payCts?.Cancel();
            SetPayStage(string.Empty);
        });
    }

    /// <summary>
    /// Raises every flag even when it did not change, because each one is derived from this single
    /// string.
    /// </summary>
    private void SetPayStage(string stage)
    {
        _payStage = stage;
        foreach (var name in PayFlags)
        {
            this.RaisePropertyChanged(name);
        }
    }

    private async Task OpenPayAsync()
    {
        SetPayStage("loading");
        // When signed out there are no plans to load, so the sheet shows the bot stage and
        // StartPayAsync opens the bot instead.
        if (!TerService.SignedIn)
        {
            SetPayStage("bot");
            return;
        }
        var result = await TerService.GetPlansAsync();
        if (result.Value == null)
        {
            PayProblemText = result.Error ?? string.Empty;
            // The error text is kept for both outcomes, but an offline failure and any other
            // failure lead to different stages.
            SetPayStage(result.Offline ? "offline" : "error");
            return;
        }
        PayPlans.Clear();
        foreach (var p in result.Value.Plans)
        {
            // Each row's callback reselects within its own list, so picking a plan leaves the
            // chosen method untouched.
            PayPlans.Add(new GalvimexChoiceRow(p.Id, p.Title, Money(p.Price), id => Pick(PayPlans, id)));
        }
        PayMethods.Clear();
        foreach (var m in result.Value.Methods)
        {
            PayMethods.Add(new GalvimexChoiceRow(m.Id, m.Title, string.Empty, id => Pick(PayMethods, id)));
        }
        // The first plan and the first method are preselected. On an empty list the key is null,
        // so no row is selected, and StartPayAsync will later do nothing.
        await Pick(PayPlans, PayPlans.FirstOrDefault()?.Key);
        await Pick(PayMethods, PayMethods.FirstOrDefault()?.Key);
        _payOfferText = result.Value.Offer ?? string.Empty;
        this.RaisePropertyChanged(nameof(PayHasOffer));
        this.RaisePropertyChanged(nameof(PayOfferText));
        SetPayStage("ready");
    }

    /// <summary>
    /// Single choice: the row with the matching key is selected and every other row is cleared. An
    /// id that matches nothing clears all rows. Returns a completed task so it fits the rows' async
    /// callback.
    /// </summary>
    private static Task Pick(IEnumerable<GalvimexChoiceRow> rows, string? id)
    {
        foreach (var row in rows)
        {
            row.IsSelected = row.Key == id;
        }
        return Task.CompletedTask;
    }

    private async Task StartPayAsync()
    {
        // In the bot stage this opens the bot link with a start parameter and leaves the stage
        // unchanged.
        if (PayBot)
        {
            await OpenLinkAsync(t => t.Bot + "?start=pay");
            return;
        }
        var plan = PayPlans.FirstOrDefault(t => t.IsSelected);
        var method = PayMethods.FirstOrDefault(t => t.IsSelected);
        // With no selected plan or method, nothing happens and the stage stays as it was.
        if (plan == null || method == null)
        {
            return;
        }
        var result = await TerService.StartPaymentAsync(plan.Key, method.Key);
        if (result.Value == null)
        {
            PayProblemText = result.Error ?? string.Empty;
            SetPayStage(result.Offline ? "offline" : "problem");
            return;
        }
        // A payment that is already paid at start skips the browser and the wait.
        if (result.Value.Status == "paid")
        {
            await PaidAsync();
            return;
        }
        if (result.Value.Url.IsNotEmpty())
        {
            // An empty link opens nothing, but the stage still moves to waiting.
            ProcUtils.ProcessStart(result.Value.Url);
        }
        SetPayStage("waiting");
        // Cancels any earlier wait so only one poll runs at a time. The local cts keeps this run's
        // token even after _payCts is replaced.
        _payCts?.Cancel();
        var cts = _payCts = new CancellationTokenSource();
        await WaitPaidAsync(result.Value.Id, cts.Token);
    }

    /// <summary>Asks the service until it reports the payment paid, or the wait is cancelled.</summary>
    private async Task WaitPaidAsync(string id, CancellationToken ct)
    {
        // The delay comes first, so the first status request goes out two seconds after the start.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PayPollEvery, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            var state = await TerService.GetPaymentAsync(id);
            // Cancellation is checked again after the reply arrives, so a late "paid" does not
            // reopen the done stage after cancel or close. A failed request or any other status
            // simply loops.
            if (!ct.IsCancellationRequested && state.Value?.Status == "paid")
            {
                await PaidAsync();
                return;
            }
        }
    }

    private async Task PaidAsync()
    {
        // The done stage is shown before the account refresh, so the sheet does not wait for it.
        SetPayStage("done");
        await RefreshAccountAsync();
        // The paid plan's subscription lists servers again.
        await UpdateSubscriptionAsync();
    }
}
