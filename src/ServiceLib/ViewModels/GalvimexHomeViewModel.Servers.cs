using System.Globalization;
using System.Text;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

/// <summary>Servers: the locations from the profiles, the pick (or the automatic one) and the refresh.</summary>
public partial class GalvimexHomeViewModel
{
    private bool _isServerRefreshing;
    private string _serverRefreshStatus = string.Empty;

    public ReactiveCommand<RxVoid, RxVoid> RefreshServersCmd { get; private set; } = null!;

    /// <summary>The same command as the popover's SelectCountryCommand: a location id, or "" for the automatic choice.</summary>
    public ReactiveCommand<string, RxVoid> SelectLocationCmd => SelectCountryCommand;

    /// <summary>The location is picked by the shortest ping (the popover's IsAutoSelected).</summary>
    public bool IsAutoChoice => IsAutoSelected;

    public bool HasSubscription => AppManager.Instance.Subs.Count > 0;

    public bool IsServerRefreshing { get => _isServerRefreshing; private set => this.RaiseAndSetIfChanged(ref _isServerRefreshing, value); }
    public string ServerRefreshStatus { get => _serverRefreshStatus; private set => this.RaiseAndSetIfChanged(ref _serverRefreshStatus, value); }

    private void InitServers()
    {
        RefreshServersCmd = ReactiveCommand.CreateFromTask(RefreshServersAsync);
        IsAutoSelected = _config!.Galvimex.AutoLocation;
        // Whoever changes the profiles (a subscription update, the tray) tells through this channel.
        AppEvents.ProfilesRefreshRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(t => { _ = ReloadLocationsAsync(); });
        _ = ReloadLocationsAsync();
    }

    /// <summary>Reads the locations again from the stored profiles.</summary>
    private async Task ReloadLocationsAsync()
    {
        var models = await AppManager.Instance.ProfileModels(string.Empty, string.Empty) ?? [];
        Locations.Clear();
        foreach (var model in models.Where(t => !t.ConfigType.IsComplexType()))
        {
            Locations.Add(new GalvimexLocationRow(model.IndexId, model.Remarks, SelectCountryAsync));
        }
        MarkSelection(_config!.IndexId);
        this.RaisePropertyChanged(nameof(HasSubscription));
    }

    protected override async Task SelectCountryAsync(string id)
    {
        var auto = id.IsNullOrEmpty();
        if (!auto && Locations.All(t => t.Id != id))
        {
            return;
        }
        IsAutoSelected = auto;
        this.RaisePropertyChanged(nameof(IsAutoChoice));
        _config!.Galvimex.AutoLocation = auto;
        await SaveConfigAsync();
        var target = auto ? (IsConnected ? await PickFastestAsync() : null) : id;
        // The default server is set through the one path every shell uses; it saves and reloads the core.
        if (target != null && target != _config.IndexId)
        {
            AppEvents.SetDefaultServerRequested.Publish(target);
            if (IsConnected && AppManager.Instance.Profiles.FirstOrDefault(t => t.IndexId == target) is { } server)
            {
                StartLive(server);
            }
        }
        MarkSelection(target ?? _config.IndexId);
    }

    private void MarkSelection(string? currentId)
    {
        foreach (var row in Locations)
        {
            row.IsSelected = !IsAutoSelected && row.Id == currentId;
        }
        var current = Locations.FirstOrDefault(t => t.Id == currentId);
        HasCountryBadge = !IsAutoSelected && current != null;
        CountryBadge = current == null ? string.Empty : Badge(current.Name);
        CountryTitle = HasCountryBadge ? current!.Name : Text.AutoLocation;
        CountrySubtitle = HasCountryBadge ? GalvimexSettings.Protocol
            : IsConnected && current != null ? $"Сейчас: {current.Name}" : "Самый быстрый сервер";
    }

    /// <summary>The location with the shortest ping; null when none answers.</summary>
    private async Task<string?> PickFastestAsync()
    {
        var profiles = AppManager.Instance.Profiles;
        var pings = await Task.WhenAll(Locations.Select(async row =>
        {
            var p = profiles.FirstOrDefault(t => t.IndexId == row.Id);
            return (row.Id, Ms: p == null ? -1 : await GalvimexProbe.TcpPingAsync(p.Address, p.Port, 2000));
        }));
        return pings.Where(t => t.Ms >= 0).OrderBy(t => t.Ms).Select(t => t.Id).FirstOrDefault();
    }

    private async Task RefreshServersAsync()
    {
        if (!HasSubscription)
        {
            ServerRefreshStatus = "Нет подписки: войдите или вставьте ссылку.";
            return;
        }
        IsServerRefreshing = true;
        ServerRefreshStatus = "Обновляем список серверов…";
        var error = await UpdateSubscriptionAsync();
        ServerRefreshStatus = error ?? $"Готово: серверов {Locations.Count}.";
        IsServerRefreshing = false;
    }

    /// <summary>Fetches the subscription's servers again; the error's text, or null when it worked.</summary>
    private async Task<string?> UpdateSubscriptionAsync()
    {
        var ok = true;
        foreach (var sub in AppManager.Instance.Subs.ToList())
        {
            ok &= await SubscriptionHandler.UpdateSubscription(sub.Id);
        }
        await ReloadLocationsAsync();
        return ok ? null : "Не удалось загрузить серверы по ссылке. Проверьте ссылку и интернет.";
    }

    /// <summary>Two capitals for a location: the letters of a leading flag, else its first two letters.</summary>
    private static string Badge(string name)
    {
        var runes = name.EnumerateRunes().ToList();
        if (runes.Count >= 2 && IsRegional(runes[0]) && IsRegional(runes[1]))
        {
            return string.Concat(runes.Take(2).Select(r => (char)('A' + r.Value - 0x1F1E6)));
        }
        var letters = name.Where(char.IsLetterOrDigit).Take(2);
        return new string(letters.ToArray()).ToUpper(CultureInfo.InvariantCulture);
    }

    private static bool IsRegional(Rune r)
    {
        return r.Value is >= 0x1F1E6 and <= 0x1F1FF;
    }
}
