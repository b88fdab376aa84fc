using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>Resolves the members of a policy group.</summary>
public static class GroupProfileManager
{
    /// <summary>
    /// The group's members, with the group's extra settings: first the listed profiles in their order,
    /// then the profiles of the listed subscriptions whose remarks match the filter. Ids that no longer
    /// exist are skipped, and groups and chains are left out so a group never holds another group.
    /// </summary>
    public static Task<(List<ProfileItem> Items, ProtocolExtraItem Extra)> GetChildProfileItems(ProfileItem group)
    {
        return Task.FromResult(ChildProfileItems(group));
    }

    /// <summary>The same, for the core config writer, which runs without awaiting.</summary>
    internal static (List<ProfileItem> Items, ProtocolExtraItem Extra) ChildProfileItems(ProfileItem group)
    {
        var extra = group.GetProtocolExtra();
        var profiles = AppManager.Instance.Profiles.Where(t => !t.ConfigType.IsComplexType()).ToList();
        var items = new List<ProfileItem>();
        foreach (var id in Utils.String2List(extra.ChildItems) ?? [])
        {
            items.AddRange(profiles.Where(t => t.IndexId == id).Take(1));
        }
        var subs = Utils.String2List(extra.SubChildItems) ?? [];
        items.AddRange(profiles.Where(t => subs.Contains(t.Subid)
            && (extra.Filter.IsNullOrEmpty() || Regex.IsMatch(t.Remarks, extra.Filter))));
        return (items, extra);
    }
}
