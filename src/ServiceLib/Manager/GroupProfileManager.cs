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
    public static async Task<(List<ProfileItem> Items, ProtocolExtraItem Extra)> GetChildProfileItems(ProfileItem group)
    {
        var extra = group.GetProtocolExtra();
        var items = new List<ProfileItem>();
        foreach (var id in Utils.String2List(extra.ChildItems) ?? [])
        {
            var item = await AppManager.Instance.GetProfileItem(id);
            if (item != null && !item.ConfigType.IsComplexType())
            {
                items.Add(item);
            }
        }
        var subs = Utils.String2List(extra.SubChildItems) ?? [];
        items.AddRange(AppManager.Instance.Profiles.Where(t => subs.Contains(t.Subid)
            && !t.ConfigType.IsComplexType()
            && (extra.Filter.IsNullOrEmpty() || Regex.IsMatch(t.Remarks, extra.Filter))));
        return (items, extra);
    }
}
