using System.Diagnostics.CodeAnalysis;
using ServiceLib.Enums;

namespace ServiceLib.Common;

public static class Extension
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    public static bool IsNotEmpty([NotNullWhen(true)] this string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    public static string TrimEx(this string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>Groups and chains hold other profiles instead of a server of their own.</summary>
    public static bool IsComplexType(this EConfigType configType)
    {
        return configType is EConfigType.PolicyGroup or EConfigType.ProxyChain;
    }
}
