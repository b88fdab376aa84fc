using ReactiveUI;
using ReactiveUI.Primitives;

namespace ServiceLib.ViewModels;

/// <summary>One server the user can pick, as the popover's and the servers page's lists show it.</summary>
public class GalvimexLocationRow : ReactiveObject
{
    private bool _isSelected;

    public GalvimexLocationRow(string id, string name, Func<string, Task> select)
    {
        Id = id;
        Name = name;
        SelectCommand = ReactiveCommand.CreateFromTask(() => select(id));
    }

    /// <summary>The profile's IndexId.</summary>
    public string Id { get; }

    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> SelectCommand { get; }
}
