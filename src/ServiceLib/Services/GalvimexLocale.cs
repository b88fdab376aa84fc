/*
 * Holds the Russian texts of the Galvimex shell in one shared instance, with a fixed string per
 * property for the popover, tray menu and tray tooltips. RoutingName maps routing ids to Russian
 * names, and any unknown or null id gets the whole-traffic name, which matches CoreConfigService
 * sending all traffic through the proxy for such ids.
 */
namespace ServiceLib.Services;

/// <summary>The Galvimex shell's fixed texts (Russian): the popover's Text and the tray's titles.</summary>
public sealed class GalvimexLocale
{
    /// <summary>
    /// Created once; every property is constant, so the instance carries no state.
    /// </summary>
    public static GalvimexLocale Current { get; } = new();

    public string PowerTip => "Подключить или отключить VPN";
    public string CountryTip => "Выбрать страну";
    public string AutoLocation => "Автовыбор";
    public string Ping => "Пинг";
    public string Download => "Загрузка";
    public string Upload => "Отдача";
    public string Plan => "Подписка:";
    public string Renew => "Продлить";
    public string RenewTip => "Продлить подписку";
    public string Open => "Открыть TER";
    public string OpenTip => "Открыть главное окно";
    public string Quit => "Выход";
    public string QuitTip => "Отключить VPN и закрыть TER";

    public string Connect => "Подключить";
    public string Disconnect => "Отключить";
    public string Location => "Страна";
    public string Report => "Сообщить о проблеме";
    public string Advanced => "Дополнительно";
    /// <summary>
    /// The three system-proxy choices, in the order clear, set, leave unchanged.
    /// </summary>
    public string ProxyClear => "Очистить системный прокси";
    public string ProxySet => "Установить системный прокси";
    public string ProxyNone => "Не менять системный прокси";
    public string CopyProxy => "Скопировать команду прокси";
    public string SubUpdate => "Обновить подписку";
    public string SubUpdateProxy => "Обновить подписку через прокси";

    /// <summary>
    /// The tray tooltip, one per connection state: off, on, connecting, needs attention.
    /// </summary>
    public string TipOff => "TER — отключено";
    public string TipOn => "TER — подключено";
    public string TipBusy => "TER — подключение…";
    public string TipWarn => "TER — нужна помощь";

    /// <summary>A routing mode's name by its id (the shared routing items carry the WPF shell's names).</summary>
    public string RoutingName(string? id) => id switch
    {
        Global.RoutingBypassLanId => "Кроме локальной сети",
        Global.RoutingDirectId => "Всё напрямую",
        _ => "Весь трафик",
    };
}
