using ServiceLib.Manager;

namespace ServiceLib.Services;

/// <summary>Settings the Galvimex shell shows but does not keep itself.</summary>
public static class GalvimexSettings
{
    /// <summary>The protocol of the default server, e.g. "VLESS"; empty when none is chosen.</summary>
    public static string Protocol
    {
        get
        {
            var app = AppManager.Instance;
            return app.Profiles.FirstOrDefault(t => t.IndexId == app.Config.IndexId)?.ConfigType.ToString() ?? string.Empty;
        }
    }
}
