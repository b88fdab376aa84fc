namespace ServiceLib.Models.Entities;

/// <summary>A routing mode the user can pick.</summary>
public class RoutingItem
{
    public string Id { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
}
