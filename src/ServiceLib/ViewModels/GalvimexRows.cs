using ReactiveUI;
using ReactiveUI.Primitives;

namespace ServiceLib.ViewModels;

/// <summary>A pickable entry: a plan, a payment method, a report topic or (as GalvimexLocationRow) a server.</summary>
public class GalvimexChoiceRow : ReactiveObject
{
    private bool _isSelected;

    public GalvimexChoiceRow(string key, string label, string caption, Func<string, Task> select)
    {
        Key = key;
        Label = label;
        Caption = caption;
        SelectCommand = ReactiveCommand.CreateFromTask(() => select(key));
    }

    public string Key { get; }

    /// <summary>Key under the name the self-test tour reads; a server's profile IndexId.</summary>
    public string Id => Key;

    public string Label { get; }
    public string Caption { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> SelectCommand { get; }
}

/// <summary>A device of the account; its menu opens the account sheet for it.</summary>
public class GalvimexDeviceRow(string id, string name, bool isCurrent, Func<string, Task> openMenu)
{
    public string Id { get; } = id;
    public string Name { get; } = name;

    /// <summary>The device this program runs on.</summary>
    public bool IsCurrent { get; } = isCurrent;

    public ReactiveCommand<RxVoid, RxVoid> MenuCommand { get; } = ReactiveCommand.CreateFromTask(() => openMenu(id));
}

/// <summary>A payment of the account as the list shows it.</summary>
public record GalvimexPaymentRow(string Title, string AmountText, string StatusText, string DateText);

/// <summary>A support chat message; IsMine for the user's own.</summary>
public record GalvimexChatMessage(string Text, bool IsMine, string TimeText);

/// <summary>One server's result on the check page.</summary>
public record GalvimexCheckRow(string Id, string Mark, string Title, string Subtitle, string PingText, string Hint, bool IsOk, bool IsSlow, bool IsFail)
{
    // The self-test tour reads the same fields under these names.
    public string Protocol => Subtitle;
    public string MsText => PingText;
    public string Explain => Hint;
}

/// <summary>A hint on the check page with the action its button runs (CheckAdviceCmd's argument).</summary>
public record GalvimexAdvice(string ActionKey, string Message, string ActionText)
{
    /// <summary>An advice without an action key shows its message alone.</summary>
    public bool HasAction => ActionKey.Length > 0;

    // The self-test tour reads the same fields under these names.
    public string ActionId => ActionKey;
    public string Text => Message;
}
