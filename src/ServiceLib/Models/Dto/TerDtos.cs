namespace ServiceLib.Models.Dto;

// What the TER service sends and takes, as JSON (camelCase on the wire).

public class TerLoginStart
{
    public string LoginId { get; set; } = string.Empty;

    /// <summary>The bot link that confirms this login in Telegram.</summary>
    public string BotUrl { get; set; } = string.Empty;
}

public class TerLoginState
{
    public bool Approved { get; set; }
    public string? Token { get; set; }
}

public class TerToken
{
    public string Token { get; set; } = string.Empty;
}

public class TerLinks
{
    public string Bot { get; set; } = string.Empty;

    /// <summary>The signed-in user's invite link; empty when signed out.</summary>
    public string? Invite { get; set; }
}

public class TerAccount
{
    /// <summary>"active", "trial" or "expired".</summary>
    public string Status { get; set; } = string.Empty;
    public DateTime? PaidUntil { get; set; }
    public decimal Balance { get; set; }
    public string? Telegram { get; set; }
    public string SubscriptionUrl { get; set; } = string.Empty;

    /// <summary>Bonus for invited friends that can be moved to the balance.</summary>
    public decimal Reward { get; set; }
}

public class TerDevice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Current { get; set; }
}

public class TerPayment
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Amount { get; set; }

    /// <summary>"pending" or "paid".</summary>
    public string Status { get; set; } = string.Empty;
    public string? Url { get; set; }
    public DateTime Created { get; set; }
}

public class TerChatMessage
{
    public string Text { get; set; } = string.Empty;
    public bool FromSupport { get; set; }
    public DateTime Time { get; set; }
}

public class TerPlans
{
    public List<TerPlan> Plans { get; set; } = [];
    public List<TerMethod> Methods { get; set; } = [];

    /// <summary>A current offer's text; empty when there is none.</summary>
    public string? Offer { get; set; }
}

public class TerPlan
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int Days { get; set; }
}

public class TerMethod
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public class TerRelease
{
    public string Version { get; set; } = string.Empty;
    public string? Notes { get; set; }

    /// <summary>The package's download address; empty when this platform has none.</summary>
    public string? Url { get; set; }

    /// <summary>The release page, for a manual download.</summary>
    public string? Page { get; set; }
}

public class TerError
{
    public string Error { get; set; } = string.Empty;
}
