using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>What is measured about the profiles (delays), kept apart from the profiles themselves.</summary>
public sealed class ProfileExManager
{
    private static readonly Lazy<ProfileExManager> _instance = new(() => new ProfileExManager());
    public static ProfileExManager Instance => _instance.Value;

    /// <summary>A copy of the stored records, one per profile that was ever measured.</summary>
    public Task<List<ProfileExItem>> GetProfileExs()
    {
        return Task.FromResult(AppManager.Instance.ProfileExs.ToList());
    }
}
