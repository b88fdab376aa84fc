/*
 * Holds the state the tray popover binds to; the home view model derives from it. Derived classes
 * do the work: they implement TogglePowerAsync and SelectCountryAsync and set the properties
 * through their protected setters. Live figures arrive through SetLive and are reset by ClearLive.
 * The last 20 download samples are kept and redrawn as an SVG area path on each round. The
 * commands are made in the constructor, so they exist before any binding.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>
/// What the tray popover shows and runs: connection state, power, the location picker, live
/// figures and the plan. The home view model derives from it, so the popover and the main window
/// share one state.
/// </summary>
public abstract class GalvimexPopoverViewModel : MyReactiveObject
{
    /// <summary>
    /// Size of the rolling window of samples; the oldest is dropped once a round would exceed it.
    /// </summary>
    private const int GraphPoints = 20;
    /// <summary>
    /// Download rates in bytes per second, oldest first.
    /// </summary>
    private readonly Queue<long> _graph = new();

    private bool _isConnected;
    private string _statusText = "Отключено";
    private bool _isBusy;
    private string _powerCaption = "Нажмите, чтобы подключиться";
    private bool _hasCountryBadge;
    private string _countryBadge = string.Empty;
    /// <summary>
    /// Taken from the locale current when the view model is built.
    /// </summary>
    private string _countryTitle = GalvimexLocale.Current.AutoLocation;
    private string _countrySubtitle = string.Empty;
    private bool _isAutoSelected = true;
    private bool _isPingBad;
    private bool _isPingGood;
    private bool _isPingMid;
    private string _pingText = "—";
    private string _downloadText = "—";
    private string _uploadText = "—";
    private string _graphGeometry = string.Empty;
    private bool _isPlanGood;
    private bool _isPlanWarn;
    private bool _isPlanExpired;
    private string _planText = "—";
    private bool _showRenew;

    protected GalvimexPopoverViewModel()
    {
        TogglePowerCommand = ReactiveCommand.CreateFromTask(TogglePowerAsync);
        SelectCountryCommand = ReactiveCommand.CreateFromTask<string>(SelectCountryAsync);
    }

    /// <summary>
    /// Exposes the current locale's strings for binding.
    /// </summary>
    public GalvimexLocale Text => GalvimexLocale.Current;

    /// <summary>Connects or disconnects.</summary>
    public ReactiveCommand<RxVoid, RxVoid> TogglePowerCommand { get; }

    /// <summary>Picks a location by its id; "" is the automatic choice.</summary>
    public ReactiveCommand<string, RxVoid> SelectCountryCommand { get; }

    public ObservableCollection<GalvimexLocationRow> Locations { get; } = [];

    public bool IsConnected { get => _isConnected; protected set => this.RaiseAndSetIfChanged(ref _isConnected, value); }
    public string StatusText { get => _statusText; protected set => this.RaiseAndSetIfChanged(ref _statusText, value); }
    public bool IsBusy { get => _isBusy; protected set => this.RaiseAndSetIfChanged(ref _isBusy, value); }
    public string PowerCaption { get => _powerCaption; protected set => this.RaiseAndSetIfChanged(ref _powerCaption, value); }
    public bool HasCountryBadge { get => _hasCountryBadge; protected set => this.RaiseAndSetIfChanged(ref _hasCountryBadge, value); }
    public string CountryBadge { get => _countryBadge; protected set => this.RaiseAndSetIfChanged(ref _countryBadge, value); }
    public string CountryTitle { get => _countryTitle; protected set => this.RaiseAndSetIfChanged(ref _countryTitle, value); }
    public string CountrySubtitle { get => _countrySubtitle; protected set => this.RaiseAndSetIfChanged(ref _countrySubtitle, value); }
    public bool IsAutoSelected { get => _isAutoSelected; protected set => this.RaiseAndSetIfChanged(ref _isAutoSelected, value); }
    public bool IsPingBad { get => _isPingBad; protected set => this.RaiseAndSetIfChanged(ref _isPingBad, value); }
    public bool IsPingGood { get => _isPingGood; protected set => this.RaiseAndSetIfChanged(ref _isPingGood, value); }
    public bool IsPingMid { get => _isPingMid; protected set => this.RaiseAndSetIfChanged(ref _isPingMid, value); }
    public string PingText { get => _pingText; protected set => this.RaiseAndSetIfChanged(ref _pingText, value); }
    public string DownloadText { get => _downloadText; protected set => this.RaiseAndSetIfChanged(ref _downloadText, value); }
    public string UploadText { get => _uploadText; protected set => this.RaiseAndSetIfChanged(ref _uploadText, value); }

    /// <summary>Path data (SVG path syntax) of the recent download rates, drawn in a 100×28 box.</summary>
    public string GraphGeometry { get => _graphGeometry; protected set => this.RaiseAndSetIfChanged(ref _graphGeometry, value); }

    public bool IsPlanGood { get => _isPlanGood; protected set => this.RaiseAndSetIfChanged(ref _isPlanGood, value); }
    public bool IsPlanWarn { get => _isPlanWarn; protected set => this.RaiseAndSetIfChanged(ref _isPlanWarn, value); }
    public bool IsPlanExpired { get => _isPlanExpired; protected set => this.RaiseAndSetIfChanged(ref _isPlanExpired, value); }
    public string PlanText { get => _planText; protected set => this.RaiseAndSetIfChanged(ref _planText, value); }
    public bool ShowRenew { get => _showRenew; protected set => this.RaiseAndSetIfChanged(ref _showRenew, value); }

    protected abstract Task TogglePowerAsync();

    protected abstract Task SelectCountryAsync(string id);

    /// <summary>Shows one round of live figures: ping in ms (-1 failed) and rates in bytes per second.</summary>
    protected void SetLive(int pingMs, long? down, long? up)
    {
        // Any negative value reads as no answer, not only -1.
        PingText = pingMs < 0 ? "нет ответа" : $"{pingMs} мс";
        // Exactly one band is true: negative is bad, 0 to 149 good, 150 to 299 mid, 300 and up
        // bad. For example 150 gives mid and 300 gives bad.
        IsPingGood = pingMs is >= 0 and < 150;
        IsPingMid = pingMs is >= 150 and < 300;
        IsPingBad = pingMs < 0 || pingMs >= 300;
        // Rates and graph change only when both rates are given; otherwise the last shown rates
        // stay while ping updates.
        if (down is { } d && up is { } u)
        {
            DownloadText = FormatRate(d);
            UploadText = FormatRate(u);
            _graph.Enqueue(d);
            if (_graph.Count > GraphPoints)
            {
                _graph.Dequeue();
            }
            // The path is rebuilt from a copy of the whole window each round.
            GraphGeometry = BuildGraph(_graph.ToList());
        }
    }

    protected void ClearLive()
    {
        PingText = DownloadText = UploadText = "—";
        // All three ping flags go false together, so no band colour shows while disconnected.
        IsPingGood = IsPingMid = IsPingBad = false;
        _graph.Clear();
        GraphGeometry = string.Empty;
    }

    private static string FormatRate(long bytesPerSecond)
    {
        // Units are binary. 1,572,864 gives "1.5 МБ/с", 1,048,575 gives "1024 КБ/с" after
        // rounding, and 0 gives "0 КБ/с".
        return bytesPerSecond >= 1024 * 1024
            ? (bytesPerSecond / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " МБ/с"
            : (bytesPerSecond / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " КБ/с";
    }

    /// <summary>A closed area under the samples, the highest sample at the top of the box.</summary>
    private static string BuildGraph(List<long> samples)
    {
        // A path needs two points, so the first sample alone draws nothing.
        if (samples.Count < 2)
        {
            return string.Empty;
        }
        // The floor of 1 avoids dividing by zero; all-zero samples draw a flat line along the
        // bottom.
        var max = Math.Max(1, samples.Max());
        // Points spread evenly across the width; 20 samples are 100/19, about 5.26 apart.
        var step = 100.0 / (samples.Count - 1);
        // y runs from 28 for zero up to 2 for the largest sample, leaving 2 units of headroom;
        // half the maximum lands at 15. Invariant culture keeps the decimal point a dot.
        var points = samples.Select((v, i) => string.Create(CultureInfo.InvariantCulture, $"L{i * step:0.#},{28 - 26.0 * v / max:0.#}"));
        // Starts at the bottom-left corner, runs through the samples, drops to the bottom-right
        // and closes, giving a filled area.
        return $"M0,28 {string.Join(" ", points)} L100,28 Z";
    }
}
