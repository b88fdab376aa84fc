using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Core;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services.CoreConfig;

/// <summary>Writes a policy group into the core config: each member as an outbound, then the group over them.</summary>
public static class VeloGroupConfig
{
    /// <summary>
    /// The outbound tag of a member; the core's control API names it so. The IndexId keeps two members
    /// with the same remarks apart.
    /// </summary>
    public static string Tag(ProfileItem item)
    {
        return $"{item.Remarks}-{item.IndexId}";
    }

    /// <summary>
    /// The members' outbounds and the group's under <paramref name="tag"/>: a selector for a manual
    /// group (the first member chosen), urltest for the fastest, fallback, or loadbalance.
    /// </summary>
    public static List<CoreOutbound> GenGroupOutbounds(ProfileItem group, string tag, Func<ProfileItem, string, CoreOutbound> memberOutbound)
    {
        var (children, extra) = GroupProfileManager.ChildProfileItems(group);
        var members = children.DistinctBy(t => t.IndexId).ToList();
        if (members.Count == 0)
        {
            // A group whose members are all gone blocks rather than leaking traffic outside the group.
            return [new CoreOutbound { type = "block", tag = tag }];
        }
        var outbounds = members.Select(t => memberOutbound(t, Tag(t))).ToList();
        var load = extra.MultipleLoad ?? EMultipleLoad.LeastPing;
        outbounds.Add(new CoreOutbound
        {
            type = load switch
            {
                EMultipleLoad.ManualSelect => "selector",
                EMultipleLoad.Fallback => "fallback",
                EMultipleLoad.LoadBalance => "loadbalance",
                _ => "urltest",
            },
            tag = tag,
            outbounds = outbounds.Select(t => t.tag).ToList(),
            @default = load == EMultipleLoad.ManualSelect ? outbounds[0].tag : null,
        });
        return outbounds;
    }
}
