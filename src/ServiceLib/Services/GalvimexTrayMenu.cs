namespace ServiceLib.Services;

public enum GalvimexTrayKind
{
    Item,
    Separator,
    Submenu,
}

/// <summary>One entry of the tray menu; the shells turn the tree into their native menus.</summary>
public sealed record GalvimexTrayItem(GalvimexTrayKind Kind, string Title = "", string? Id = null, bool Enabled = true, bool Checked = false, IReadOnlyList<GalvimexTrayItem>? Children = null)
{
    public static GalvimexTrayItem Separator { get; } = new(GalvimexTrayKind.Separator);
}

/// <summary>What the tray menu shows, read from the home view model and the status bar at one moment.</summary>
public sealed record GalvimexTrayState(
    bool IsConnected,
    bool IsBusy,
    bool HasSubscription,
    bool IsAutoChoice,
    IReadOnlyList<(string Id, string Name, bool Selected)> Locations,
    bool ProxyClear,
    bool ProxySet,
    bool ProxyNothing);

/// <summary>The tray's icon state, tooltip and menu, the same on every platform.</summary>
public static class GalvimexTrayMenu
{
    /// <summary>"busy" while connecting, "warn" when something needs the user, "on" when connected, else "off".</summary>
    public static string IconState(bool isConnecting, bool statusWarn, bool isConnected)
    {
        return isConnecting ? "busy" : statusWarn ? "warn" : isConnected ? "on" : "off";
    }

    public static string Tooltip(string state, GalvimexLocale loc)
    {
        return state switch
        {
            "on" => loc.TipOn,
            "busy" => loc.TipBusy,
            "warn" => loc.TipWarn,
            _ => loc.TipOff,
        };
    }

    /// <summary>The menu tree; each id is one that GalvimexTray.Execute runs.</summary>
    public static IReadOnlyList<GalvimexTrayItem> Build(GalvimexTrayState state, GalvimexLocale loc)
    {
        var canConnect = state.HasSubscription && !state.IsBusy;
        List<GalvimexTrayItem> countries = [new(GalvimexTrayKind.Item, loc.AutoLocation, "country:", canConnect, state.IsAutoChoice)];
        countries.AddRange(state.Locations.Select(t =>
            new GalvimexTrayItem(GalvimexTrayKind.Item, t.Name, "country:" + t.Id, canConnect, !state.IsAutoChoice && t.Selected)));

        List<GalvimexTrayItem> advanced =
        [
            new(GalvimexTrayKind.Item, loc.ProxyClear, "adv:proxy-clear", Checked: state.ProxyClear),
            new(GalvimexTrayKind.Item, loc.ProxySet, "adv:proxy-set", Checked: state.ProxySet),
            new(GalvimexTrayKind.Item, loc.ProxyNone, "adv:proxy-none", Checked: state.ProxyNothing),
            GalvimexTrayItem.Separator,
            new(GalvimexTrayKind.Item, loc.CopyProxy, "adv:copy-proxy"),
            new(GalvimexTrayKind.Item, loc.SubUpdate, "adv:sub-update", state.HasSubscription),
            new(GalvimexTrayKind.Item, loc.SubUpdateProxy, "adv:sub-update-proxy", state.HasSubscription),
        ];

        return
        [
            new(GalvimexTrayKind.Item, state.IsConnected ? loc.Disconnect : loc.Connect, "connect", canConnect),
            new(GalvimexTrayKind.Submenu, loc.Location, Enabled: state.HasSubscription, Children: countries),
            GalvimexTrayItem.Separator,
            new(GalvimexTrayKind.Item, loc.Open, "open"),
            new(GalvimexTrayKind.Item, loc.Report, "report"),
            new(GalvimexTrayKind.Submenu, loc.Advanced, Children: advanced),
            GalvimexTrayItem.Separator,
            new(GalvimexTrayKind.Item, loc.Quit, "quit"),
        ];
    }
}
