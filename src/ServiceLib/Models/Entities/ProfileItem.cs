using ServiceLib.Common;
using ServiceLib.Enums;

namespace ServiceLib.Models.Entities;

/// <summary>One server, or a group or chain of servers.</summary>
public class ProfileItem
{
    public string IndexId { get; set; } = string.Empty;
    public EConfigType ConfigType { get; set; } = EConfigType.VLESS;
    public ECoreType? CoreType { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }

    /// <summary>User id (uuid) of the server's protocol.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Id of the subscription the profile came from; empty for one added by hand.</summary>
    public string Subid { get; set; } = string.Empty;

    /// <summary>The <see cref="ProtocolExtraItem"/> as JSON.</summary>
    public string? ProtoExtra { get; set; }

    public ProtocolExtraItem GetProtocolExtra()
    {
        return JsonUtils.Deserialize<ProtocolExtraItem>(ProtoExtra) ?? new ProtocolExtraItem();
    }

    public void SetProtocolExtra(ProtocolExtraItem extra)
    {
        ProtoExtra = JsonUtils.Serialize(extra);
    }
}

/// <summary>What a group or chain keeps beside the common fields.</summary>
public record ProtocolExtraItem
{
    public EMultipleLoad? MultipleLoad { get; init; }

    /// <summary>IndexIds of the member profiles, comma-separated.</summary>
    public string? ChildItems { get; init; }

    /// <summary>Subscription ids whose profiles are members too, comma-separated.</summary>
    public string? SubChildItems { get; init; }

    /// <summary>Remarks filter (regular expression) applied to the subscription members.</summary>
    public string? Filter { get; init; }
}
