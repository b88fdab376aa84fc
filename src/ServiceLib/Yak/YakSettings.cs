using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;

namespace ServiceLib.Yak;

/// <summary>
/// What the Yak controls keep on this device: the service addresses, the account session, the
/// connection start and a payment still awaiting its result. Kept inside the program's config
/// (<see cref="Models.Configs.Config.YakItem"/>), so it is saved and reloaded with it.
/// </summary>
public class YakSettings
{
    /// <summary>The settings of the loaded config.</summary>
    public static YakSettings Instance => AppManager.Instance.Config.YakItem;

    /// <summary>The version shown in the Yak settings tab and compared with announced releases.</summary>
    public static string AppVersion => Utils.GetVersion(false);

    /// <summary>Base address of the VPN Pay service; tests point it at the stand-in.</summary>
    public string PayUrl { get; set; } = "https://app.service.example/vpnpay";

    /// <summary>Address prefix of the subscriptions the service issues; a URL under it is the service's.</summary>
    public string SubUrl { get; set; } = "https://sub.nimbus.example/";

    /// <summary>The account session of this device; null when signed out.</summary>
    public string? Session { get; set; }

    /// <summary>When the VPN was switched on, Unix milliseconds UTC; 0 when it is off.</summary>
    public long ConnectedSince { get; set; }

    public string? PendingId { get; set; }
    public string? PendingSubUrl { get; set; }
    public string? PendingHwid { get; set; }

    /// <summary>The last release the user was asked to download.</summary>
    public string? AskedVersion { get; set; }

    /// <summary>A random device id, made once where the OS gives no machine id.</summary>
    public string? DeviceId { get; set; }

    public void Save()
    {
        // Saving writes the whole config; the write is serialized by ConfigHandler and logs its
        // own failures, so callers on the UI thread need not wait for it.
        _ = SaveAsync();
    }

    internal Task SaveAsync() => ConfigHandler.SaveConfig(AppManager.Instance.Config);

    /// <summary>Id of the payment opened in the browser and not yet settled.</summary>
    public string? Pending() => PendingId;

    /// <summary>The payer the pending payment was created for.</summary>
    public YakPay.Caller PendingCaller() => new(PendingSubUrl, PendingHwid ?? YakIdentity.Hwid);

    internal Task SetPendingAsync(string id, YakPay.Caller who)
    {
        PendingId = id;
        PendingSubUrl = who.SubUrl;
        PendingHwid = who.Hwid;
        return SaveAsync();
    }

    public void ClearPending()
    {
        PendingId = PendingSubUrl = PendingHwid = null;
        Save();
    }
}
