using ServiceLib.Models.Entities;

namespace ServiceLib.Models.Dto;

/// <summary>A profile as the lists show it.</summary>
public class ProfileItemModel : ProfileItem
{
    public int Sort { get; set; }
    public string? SubRemarks { get; set; }
    public bool IsActive { get; set; }
    public int Delay { get; set; }
}
