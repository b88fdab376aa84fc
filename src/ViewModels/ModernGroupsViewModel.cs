/*
 * Builds the policy-group cards for a UI. On each profiles-refresh event it reloads every
 * policy-group profile and turns its child profiles into member rows with their stored delays. It
 * then marks which member the running core is using, read through the Clash API. The commands set
 * a group as the default exit, pick a member in a manual group, test member latency and toggle
 * expansion; all of them change the same Groups collection and the cards in it. Runtime state is
 * read and changed only for the card flagged as default.
 */
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.SourceGenerators;
using static ReactiveUI.Primitives.LinqExtensions;
using Unit = ReactiveUI.Primitives.RxVoid;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services.CoreConfig;

namespace v2rayN.ViewModels;

public partial class ModernGroupsViewModel : MyReactiveObject
{
    /// <summary>
    /// Set before the first await and cleared in finally, so a refresh request that arrives while
    /// one is loading returns at once instead of rebuilding Groups a second time.
    /// </summary>
    private bool _refreshing;

    public IObservableCollection<PolicyGroupCard> Groups { get; } = new ObservableCollectionExtended<PolicyGroupCard>();

    [Reactive] public partial bool HasGroups { get; set; }

    [Reactive] public partial string DefaultExitText { get; set; } = string.Empty;

    public ReactiveCommand<PolicyGroupCard, Unit> SetDefaultCmd { get; }
    public ReactiveCommand<PolicyGroupCard, Unit> ToggleExpandCmd { get; }
    public ReactiveCommand<PolicyMemberItem, Unit> SelectMemberCmd { get; }
    public ReactiveCommand<PolicyGroupCard, Unit> TestCmd { get; }

    public ModernGroupsViewModel()
    {
        _config = AppManager.Instance.Config;
        SetDefaultCmd = ReactiveCommand.CreateFromTask<PolicyGroupCard>(SetDefaultAsync);
        ToggleExpandCmd = ReactiveCommand.Create<PolicyGroupCard>(c => { c.IsExpanded = !c.IsExpanded; });
        SelectMemberCmd = ReactiveCommand.CreateFromTask<PolicyMemberItem>(SelectMemberAsync);
        TestCmd = ReactiveCommand.Create<PolicyGroupCard>(TestLatency);
        // Each published refresh request runs RefreshAsync on the main-thread scheduler, and
        // RefreshAsync catches its own exceptions and logs them.
        AppEvents.ProfilesRefreshRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await RefreshAsync());
    }

    /// <summary>
    /// Any load mode other than the three listed, including undefined values, gets the
    /// automatic-selection label.
    /// </summary>
    public static string TypeName(EMultipleLoad load)
    {
        switch (load)
        {
            case EMultipleLoad.Fallback:
                return "故障转移";

            case EMultipleLoad.LoadBalance:
                return "负载均衡";

            case EMultipleLoad.ManualSelect:
                return "手动";

            default:
                return "自动选择";
        }
    }

    public async Task RefreshAsync()
    {
        if (_refreshing || _config == null)
        {
            return;
        }
        _refreshing = true;
        try
        {
            // Records which cards are expanded before the list is rebuilt, so the new cards with
            // the same IndexId reopen in the same state.
            var expanded = Groups.Where(g => g.IsExpanded).Select(g => g.IndexId).ToHashSet();
            // ToDictionary throws on a duplicate IndexId. That exception reaches the catch below,
            // and Groups is left as it was.
            var profileExs = (await ProfileExManager.Instance.GetProfileExs()).ToDictionary(e => e.IndexId, e => e);
            var models = await AppManager.Instance.ProfileModels(string.Empty, string.Empty) ?? new List<ProfileItemModel>();
            var cards = new List<PolicyGroupCard>();
            // Only profiles of the policy-group type become cards, in ascending Sort order.
            foreach (var model in models.Where(m => m.ConfigType == EConfigType.PolicyGroup).OrderBy(m => m.Sort))
            {
                var item = await AppManager.Instance.GetProfileItem(model.IndexId);
                if (item == null)
                {
                    continue;
                }
                var load = item.GetProtocolExtra().MultipleLoad.GetValueOrDefault();
                var card = new PolicyGroupCard
                {
                    IndexId = item.IndexId,
                    Name = item.Remarks,
                    Load = load,
                    TypeText = TypeName(load),
                    Item = item,
                    IsDefault = item.IndexId == _config.IndexId,
                    IsExpanded = expanded.Contains(item.IndexId)
                };
                var children = (await GroupProfileManager.GetChildProfileItems(item)).Items;
                // A child that appears twice under the same IndexId is kept once. A child with no
                // stored stats gets a delay of 0, which leaves DelayText empty.
                foreach (var child in children.DistinctBy(c => c.IndexId))
                {
                    var delay = profileExs.TryGetValue(child.IndexId, out var profileEx) ? profileEx.Delay : 0;
                    card.Members.Add(new PolicyMemberItem
                    {
                        IndexId = child.IndexId,
                        Name = child.Remarks,
                        Tag = VeloGroupConfig.Tag(child),
                        TypeText = child.ConfigType.ToString().ToUpperInvariant(),
                        Delay = delay,
                        DelayText = delay > 0 ? $"{delay}ms" : string.Empty
                    });
                }
                // This member-count text is a placeholder. For the default card,
                // RefreshRuntimeAsync replaces it with the current member's name when one matches.
                card.CurrentText = $"{card.Members.Count} 个节点";
                cards.Add(card);
            }
            // The collection is cleared only after every card is built, so a failure partway
            // through the loop leaves the previous list on screen.
            Groups.Clear();
            Groups.AddRange(cards);
            HasGroups = cards.Count > 0;
            var defaultItem = await AppManager.Instance.GetProfileItem(_config.IndexId);
            DefaultExitText = defaultItem == null ? "未选择" : defaultItem.Remarks;
            await RefreshRuntimeAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Modern UI: refresh policy groups failed", ex);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task RefreshRuntimeAsync()
    {
        // Only the default group's members are compared with the core's selector. If there is no
        // default card or no Clash API, member flags stay false.
        var card = Groups.FirstOrDefault(g => g.IsDefault);
        if (card == null || !AppManager.Instance.HasClashApi)
        {
            return;
        }
        var proxies = (await ClashApiManager.Instance.GetClashProxiesAsync())?.Item1?.proxies;
        if (proxies == null || !proxies.TryGetValue(CoreConfigService.ProxyTag, out var selector))
        {
            return;
        }
        foreach (var member in card.Members)
        {
            // The core's selector reports its active outbound in now, which is compared with each
            // member's Tag. If no tag matches, CurrentText keeps the count text.
            member.IsCurrent = member.Tag == selector.now;
        }
        var current = card.Members.FirstOrDefault(m => m.IsCurrent);
        if (current != null)
        {
            card.CurrentText = current.Name;
        }
    }

    private async Task SetDefaultAsync(PolicyGroupCard card)
    {
        if (card.IsDefault)
        {
            return;
        }
        // The default change is published first, and the card flags and exit text are updated
        // locally right away. The runtime selector is read only after a fixed three-second wait.
        AppEvents.SetDefaultServerRequested.Publish(card.IndexId);
        foreach (var group in Groups)
        {
            group.IsDefault = group == card;
        }
        DefaultExitText = card.Name;
        await Task.Delay(TimeSpan.FromSeconds(3));
        await RefreshRuntimeAsync();
    }

    private async Task SelectMemberAsync(PolicyMemberItem member)
    {
        // Finds the member's owning card by reference, so a member from a list that has since been
        // replaced finds no card and is ignored.
        var card = Groups.FirstOrDefault(g => g.Members.Contains(member));
        if (card == null)
        {
            return;
        }
        if (!card.IsManual)
        {
            NoticeManager.Instance.Enqueue("「" + card.TypeText + "」组由内核自动选择节点，只有手动组可以手选");
            return;
        }
        if (!card.IsDefault)
        {
            NoticeManager.Instance.Enqueue("请先把该组设为默认出口，再选择节点");
            return;
        }
        // The selector is changed through the Clash API. If that call fails, the local
        // current-member flags and text are left unchanged.
        if (!await ClashApiManager.Instance.ClashSetActiveProxy(CoreConfigService.ProxyTag, member.Tag))
        {
            return;
        }
        foreach (var item in card.Members)
        {
            item.IsCurrent = item == member;
        }
        card.CurrentText = member.Name;
    }

    private void TestLatency(PolicyGroupCard card)
    {
        // Delays are measured by the running core, so only the default group can be tested, and
        // only while the Clash API is available.
        if (!card.IsDefault || !AppManager.Instance.HasClashApi)
        {
            NoticeManager.Instance.Enqueue("只能测速当前默认出口的策略组");
            return;
        }
        foreach (var member in card.Members)
        {
            member.DelayText = "…";
        }
        // Each test entry is named by the member's Tag and typed by lowercasing TypeText, which
        // was built by uppercasing ConfigType.
        var proxies = card.Members
            .Select(m => new ClashProxyModel { Name = m.Tag, Type = m.TypeText.ToLowerInvariant() })
            .ToList();
        // For each proxy, the callback parses the JSON result. For example, {"delay":123} gives
        // 123 and the text "123ms". A missing, unparseable, zero or negative delay becomes 0 and
        // shows the timeout label.
        ClashApiManager.Instance.ClashProxiesDelayTest(false, proxies, async (item, result) =>
        {
            if (item == null || result.IsNullOrEmpty())
            {
                return;
            }
            var delay = 0;
            var dict = JsonUtils.Deserialize<Dictionary<string, object>>(result);
            if (dict != null && dict.TryGetValue("delay", out var value)
                && int.TryParse(value?.ToString(), out var parsed))
            {
                delay = parsed > 0 ? parsed : 0;
            }
            // The member properties are updated on the main-thread scheduler, and the member is
            // looked up again by Tag when that code runs.
            RxSchedulers.MainThreadScheduler.Schedule(() =>
            {
                var member = card.Members.FirstOrDefault(m => m.Tag == item.Name);
                if (member != null)
                {
                    member.Delay = delay;
                    member.DelayText = delay > 0 ? $"{delay}ms" : "超时";
                }
            });
            await Task.CompletedTask;
        });
    }

    public async Task DeleteAsync(PolicyGroupCard card)
    {
        if (_config == null)
        {
            return;
        }
        // The default flag is captured before removal. A core reload is requested only when the
        // deleted group was the default exit, while the card list is refreshed in every case.
        var wasDefault = card.IsDefault;
        await ConfigHandler.RemoveServers(_config, new List<ProfileItem> { card.Item });
        AppEvents.ProfilesRefreshRequested.Publish();
        if (wasDefault)
        {
            AppEvents.ReloadRequested.Publish();
        }
        NoticeManager.Instance.Enqueue(ResUI.OperationSuccess);
    }
}
