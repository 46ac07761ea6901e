namespace NorraTia.Application.Interfaces;

/// <summary>
/// Outcome of an organization's licence check; <see cref="Reason"/> says why it is not valid.
/// </summary>
public sealed record LicenseValidationResult
{
    public bool IsValid { get; init; }
    public string Tier { get; init; } = "Free";
    public DateTime? ExpiresAtUtc { get; init; }
    public string? Reason { get; init; }
}

public sealed record CheckoutSessionResult
{
    public string SessionId { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
}

public sealed record CustomerPortalResult
{
    public string Url { get; init; } = string.Empty;
}

public sealed record StripeWebhookResult
{
    public bool Success { get; init; }
    public string? EventType { get; init; }
    public string? ErrorMessage { get; init; }
}
