using ServiceLib.Enums;
using ServiceLib.Models;
using ServiceLib.Models.Entities;

namespace ServiceLib.Events;

/// <summary>The program-wide channels between the views, the view models and the core handlers.</summary>
public static class AppEvents
{
    /// <summary>Set or clear the system proxy; the handler applies and saves the state.</summary>
    public static readonly EventChannel<ESysProxyType> SysProxyChangeRequested = new();

    /// <summary>Make the profile with this IndexId the default server, save it and reload the core.</summary>
    public static readonly EventChannel<string> SetDefaultServerRequested = new();

    /// <summary>Restart the core with a freshly written config.</summary>
    public static readonly EventChannel ReloadRequested = new();

    /// <summary>The profile lists changed and views should read them again.</summary>
    public static readonly EventChannel ProfilesRefreshRequested = new();

    /// <summary>New traffic figures.</summary>
    public static readonly EventChannel<ServerSpeedItem> DispatcherStatisticsRequested = new();

    /// <summary>The private account signed in or out.</summary>
    public static readonly EventChannel<bool> PrivateLoginStateChanged = new();

    /// <summary>Whether a newer release was announced to the user.</summary>
    public static readonly EventChannel<bool> HasUpdateNotified = new();

    /// <summary>A short notice for the user, raised by NoticeManager.</summary>
    public static readonly EventChannel<string> SendSnackMsgRequested = new();

    /// <summary>Update every subscription; true fetches through the local proxy.</summary>
    public static readonly EventChannel<bool> SubscriptionsUpdateRequested = new();

    /// <summary>The system proxy state was applied to the OS (where it can be) and saved.</summary>
    public static readonly EventChannel<ESysProxyType> SysProxyChanged = new();

    /// <summary>The core started and listens with this profile, or is stopped (null).</summary>
    public static readonly EventChannel<ProfileItem?> CoreStateChanged = new();

    /// <summary>Put this text on the clipboard: ServiceLib has none, each shell does it.</summary>
    public static readonly EventChannel<string> CopyToClipboardRequested = new();
}
