namespace ServiceLib.Yak;

/// <summary>The marks the service puts in server names to sort its list.</summary>
public static class ServerCatalog
{
    /// <summary>In the name of a server that picks the best one by itself.</summary>
    public const string AutoTag = "Авто";

    /// <summary>In the name of a server meant for restricted mobile internet.</summary>
    public const string MobileTag = "LTE";
}
