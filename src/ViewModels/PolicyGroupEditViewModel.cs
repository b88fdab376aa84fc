/*
 * Backs a dialog that builds a policy group from existing nodes. The constructor takes name and
 * type from an existing item, wires the commands, and sets up subscriptions that keep the type
 * description, the visible list and CanSave current. LoadAsync must run after construction to fill
 * _allNodes from the profile list, checking nodes already in the group's ChildItems. Search or
 * filter changes make ApplyFilter rebuild VisibleNodes from _allNodes, and each checkbox change
 * recounts the selection. SaveAsync validates, picks a core, writes members and strategy into the
 * item and passes it to ConfigHandler.AddServerCommon.
 */
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using static ReactiveUI.Primitives.LinqExtensions;
using Unit = ReactiveUI.Primitives.RxVoid;

namespace v2rayN.ViewModels;

/// <summary>
/// Node selection entry shown in the custom group editor.
/// </summary>
public partial class PolicyNodeOption : ReactiveObject
{
    public bool IsLocal { get; init; }

    public string IndexId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string SubRemarks { get; init; } = string.Empty;

    /// <summary>Protocol name (VLESS / VMess / ...) shown on the row.</summary>
    public string TypeText { get; init; } = string.Empty;

    [Reactive]
    public partial bool IsChecked { get; set; }
}

/// <summary>
/// Which nodes the editor lists.
/// </summary>
public enum EPolicyNodeFilter
{
    All,
    Subscription,
    Local
}

/// <summary>
/// Dialog state for creating or editing one custom group (policy group):
/// name, strategy type and the member nodes.
/// </summary>
public partial class PolicyGroupEditViewModel : MyReactiveObject
{
    /// <summary>
    /// Working item that SaveAsync fills in and persists; a fresh PolicyGroup item when nothing is
    /// being edited.
    /// </summary>
    private readonly ProfileItem _item;
    /// <summary>
    /// Every selectable node in load order; VisibleNodes only ever holds a filtered subset of these
    /// same option objects.
    /// </summary>
    private readonly List<PolicyNodeOption> _allNodes = [];

    public string Title { get; }

    [Reactive]
    public partial string GroupName { get; set; }

    [Reactive]
    public partial EMultipleLoad GroupType { get; set; }

    /// <summary>Chinese blurb for the selected strategy type.</summary>
    [Reactive]
    public partial string TypeDescription { get; set; }

    [Reactive]
    public partial string SearchText { get; set; }

    [Reactive]
    public partial EPolicyNodeFilter NodeFilter { get; set; }

    [Reactive]
    public partial int SelectedCount { get; set; }

    [Reactive]
    public partial bool CanSave { get; set; }

    /// <summary>Nodes currently matching the filter and search box.</summary>
    public IObservableCollection<PolicyNodeOption> VisibleNodes { get; } =
        new ObservableCollectionExtended<PolicyNodeOption>();

    public ReactiveCommand<string, Unit> SetTypeCmd { get; }

    public ReactiveCommand<string, Unit> SetFilterCmd { get; }

    public ReactiveCommand<Unit, Unit> SelectAllCmd { get; }

    public PolicyGroupEditViewModel(ProfileItem? existing)
    {
        GroupName = string.Empty;
        TypeDescription = string.Empty;
        SearchText = string.Empty;
        _config = AppManager.Instance.Config;

        _item = existing != null
            ? JsonUtils.DeepCopy(existing)
            : new ProfileItem { ConfigType = EConfigType.PolicyGroup };
        Title = existing != null ? "编辑自定义组" : "新建自定义组";

        if (existing != null)
        {
            GroupName = existing.Remarks;
            // Group types this editor does not offer fall back to fastest.
            var saved = existing.GetProtocolExtra().MultipleLoad;
            // A null or unsupported saved strategy becomes LeastPing, so the editor always shows
            // one of its four choices.
            GroupType = saved is EMultipleLoad.LeastPing or EMultipleLoad.Fallback
                or EMultipleLoad.LoadBalance or EMultipleLoad.ManualSelect
                ? saved.Value
                : EMultipleLoad.LeastPing;
        }

        // The string parameter must be an exact member name such as "Fallback", or Enum.Parse
        // throws.
        SetTypeCmd = ReactiveCommand.Create<string>(t => GroupType = Enum.Parse<EMultipleLoad>(t));
        SetFilterCmd = ReactiveCommand.Create<string>(f => NodeFilter = Enum.Parse<EPolicyNodeFilter>(f));
        SelectAllCmd = ReactiveCommand.Create(SelectAllVisible);

        this.WhenAnyValue(x => x.GroupType).Subscribe(t => TypeDescription = t switch
        {
            EMultipleLoad.Fallback => "故障转移：按顺序使用第一个可用节点，不可用时自动切到下一个",
            EMultipleLoad.LoadBalance => "负载均衡：连接轮流分配到组内各节点",
            EMultipleLoad.ManualSelect => "手动：由你在组内选择使用哪个节点",
            _ => "自动测速：内核按延迟在组内挑最快的，不能手选"
        });

        // WhenAnyValue also fires at once with the current values, before LoadAsync, when
        // _allNodes is still empty, so this first pass shows nothing.
        this.WhenAnyValue(x => x.SearchText, x => x.NodeFilter)
            .Subscribe(_ => ApplyFilter());

        // Saving is enabled only with a non-empty name and at least one checked node; SaveAsync
        // checks again using the trimmed name.
        this.WhenAnyValue(x => x.GroupName, x => x.SelectedCount)
            .Subscribe(t => CanSave = t.Property1.IsNotEmpty() && t.Property2 > 0);
    }

    public async Task LoadAsync()
    {
        // Ids already in the group; a null list counts as an empty selection.
        var selected = (Utils.String2List(_item.GetProtocolExtra().ChildItems) ??
                        new List<string>()).ToHashSet();

        // Groups are excluded from the candidates. Sorting on "Subid empty" puts subscription
        // nodes (false) before local ones (true), then orders by Sort.
        var profiles = ((await AppManager.Instance.ProfileModels(string.Empty, string.Empty)) ??
                        new List<ProfileItemModel>())
            .Where(m => !m.ConfigType.IsComplexType())
            .OrderBy(m => m.Subid.IsNullOrEmpty())
            .ThenBy(m => m.Sort);
        foreach (var model in profiles)
        {
            var option = new PolicyNodeOption
            {
                IndexId = model.IndexId,
                Name = model.Remarks,
                SubRemarks = model.SubRemarks.IsNullOrEmpty() ? "本地" : model.SubRemarks,
                TypeText = model.ConfigType.ToString().ToUpperInvariant(),
                IsLocal = model.Subid.IsNullOrEmpty(),
                IsChecked = selected.Contains(model.IndexId)
            };
            // Skip(1) drops the value emitted at subscription, so building the list does not
            // recount once per node; LoadAsync counts once at the end.
            option.WhenAnyValue(x => x.IsChecked).Skip(1).Subscribe(_ => UpdateCount());
            _allNodes.Add(option);
        }

        UpdateCount();
        ApplyFilter();
    }

    /// <summary>
    /// For example, with NodeFilter Local and search "hk", only nodes with an empty Subid whose
    /// name contains "hk" in any case remain.
    /// </summary>
    private void ApplyFilter()
    {
        var key = SearchText?.Trim() ?? string.Empty;
        var visible = _allNodes.Where(n =>
            (NodeFilter == EPolicyNodeFilter.All ||
             NodeFilter == (n.IsLocal ? EPolicyNodeFilter.Local : EPolicyNodeFilter.Subscription)) &&
            (key.Length == 0 || n.Name.Contains(key, StringComparison.OrdinalIgnoreCase))).ToList();

        VisibleNodes.Clear();
        VisibleNodes.AddRange(visible);
    }

    /// <summary>
    /// Toggles the visible rows: if any is unchecked, all visible rows are checked; otherwise all
    /// are cleared. Hidden nodes keep their state.
    /// </summary>
    private void SelectAllVisible()
    {
        var turnOn = VisibleNodes.Any(n => !n.IsChecked);
        foreach (var node in VisibleNodes)
        {
            node.IsChecked = turnOn;
        }

        UpdateCount();
    }

    private void UpdateCount()
    {
        // Counts over every node, not only the visible ones, so selections hidden by the filter
        // still count.
        SelectedCount = _allNodes.Count(n => n.IsChecked);
    }

    /// <summary>
    /// Persists the group. Returns the group's index when saved, null when
    /// the dialog stays open.
    /// </summary>
    public async Task<string?> SaveAsync()
    {
        // Without a config nothing is saved and the dialog stays open.
        if (_config == null) return null;

        var name = GroupName.Trim();
        var children = _allNodes.Where(n => n.IsChecked).Select(n => n.IndexId).ToList();
        if (name.IsNullOrEmpty() || children.Count == 0)
        {
            NoticeManager.Instance.Enqueue("请填写组名并至少选择一个节点");
            return null;
        }

        // Manual selection needs the built-in core; keep the core type
        // the group was created with when editing.
        var core = _item.IndexId.IsNullOrEmpty()
            ? (_config.CoreBasicItem.PreferVelo ? ECoreType.Velo : ECoreType.Xray)
            : _item.CoreType ?? ECoreType.Velo;
        // For example, a new group with PreferVelo off gets Xray, so ManualSelect is refused here.
        if (GroupType == EMultipleLoad.ManualSelect && core != ECoreType.Velo)
        {
            NoticeManager.Instance.Enqueue("手动选择策略需要使用内置内核");
            return null;
        }

        _item.Remarks = name;
        _item.ConfigType = EConfigType.PolicyGroup;
        _item.CoreType = core;
        // The with-expression keeps the other extra fields but clears SubChildItems and Filter, so
        // membership comes only from the explicit id list.
        _item.SetProtocolExtra(_item.GetProtocolExtra() with
        {
            ChildItems = Utils.List2String(children),
            MultipleLoad = GroupType,
            SubChildItems = null,
            Filter = null
        });

        // Any non-zero result counts as failure and keeps the dialog open.
        if (await ConfigHandler.AddServerCommon(_config, _item, true) != 0)
        {
            NoticeManager.Instance.Enqueue(ResUI.OperationFailed);
            return null;
        }

        // The id is read after AddServerCommon, so the caller gets whatever value the item holds
        // once it has been stored.
        return _item.IndexId;
    }
}
