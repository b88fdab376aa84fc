using ReactiveUI;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace v2rayN.ViewModels;

/// <summary>
/// One policy-group member node: its alias, type and latency.
/// </summary>
public class PolicyMemberItem : ReactiveUI.ReactiveObject
{
    public string IndexId { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string Tag { get; init; } = string.Empty;
    public string TypeText { get; init; } = string.Empty;

    /// <summary>Last latency (ms).</summary>
    public int Delay
    {
        // The change notification comes from this RaiseAndSetIfChanged setter on the backing field.
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Latency text shown under the member name.</summary>
    public string DelayText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>True while this member is the group's current member.</summary>
    public bool IsCurrent
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
}

/// <summary>
/// A policy group as shown on the main window.
/// </summary>
public class PolicyGroupCard : ReactiveUI.ReactiveObject
{
    public string IndexId { get; init; } = string.Empty;
    public string? Name { get; init; }
    public EMultipleLoad Load { get; init; }
    public string TypeText { get; init; } = string.Empty;
    /// <summary>
    /// Derived from an init-only Load, so the value never changes after construction and raises no
    /// notification.
    /// </summary>
    public bool IsManual => Load == EMultipleLoad.ManualSelect;

    public bool IsDefault
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsExpanded
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string CurrentText { get;  set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

    /// <summary>
    /// Defaults to an empty ProfileItem, so Item is never null even when not supplied.
    /// </summary>
    public ProfileItem Item { get; init; } = new();

    /// <summary>Member rows of the group.</summary>
    public DynamicData.Binding.IObservableCollection<PolicyMemberItem> Members { get; } =
        new DynamicData.Binding.ObservableCollectionExtended<PolicyMemberItem>();
}
