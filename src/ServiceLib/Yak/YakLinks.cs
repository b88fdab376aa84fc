namespace ServiceLib.Yak;

/// <summary>
/// A subscription link handed to the program from outside (a deep link at start, or passed on by
/// a second instance), waiting for the Yak view to offer it.
/// </summary>
public static class YakLinks
{
    private static string? _subscription;

    /// <summary>Raised when a link arrives while the program runs.</summary>
    public static event Action? Arrived;

    /// <summary>Keeps a service subscription link for the view and tells it; other text is ignored.</summary>
    public static void Receive(string url)
    {
        if (!YakPay.IsYakSub(url))
        {
            return;
        }
        Interlocked.Exchange(ref _subscription, url.Trim());
        Arrived?.Invoke();
    }

    /// <summary>The waiting link, once: it is cleared as it is taken.</summary>
    public static string? TakeSubscription()
    {
        return Interlocked.Exchange(ref _subscription, null);
    }
}
