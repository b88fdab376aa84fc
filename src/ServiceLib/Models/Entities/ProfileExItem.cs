namespace ServiceLib.Models.Entities;

/// <summary>What is measured about a profile, kept apart from the profile itself.</summary>
public class ProfileExItem
{
    public string IndexId { get; set; } = string.Empty;

    /// <summary>Last measured delay in ms; 0 not measured, negative failed.</summary>
    public int Delay { get; set; }
}
