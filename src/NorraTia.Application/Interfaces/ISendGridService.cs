namespace NorraTia.Application.Interfaces;

/// <summary>
/// CustomData defaults to null, so callers with no extra values may omit it; consumers must handle
/// null rather than an empty dictionary.
/// </summary>
public record EmailRecipientInfo(
    Guid UserId,
    string Email,
    string FirstName,
    string LastName,
    string PlanName = "",
    int? ItemCount = null,
    string OrganizationName = "",
    Dictionary<string, string>? CustomData = null
);

/// <summary>
/// Mirrors one event posted by SendGrid; Url, Reason and UserAgent are set only for matching event
/// types.
/// </summary>
public record SendGridWebhookEvent(
    string Event,         // 'open', 'click', 'delivered', 'bounce', 'dropped'
    string Email,
    string SgMessageId,
    long Timestamp,
    string? Url,          // The clicked link URL (if click event)
    string? Reason,       // Bounce reason
    string? BounceClassification,
    string? UserAgent,    // For open/click events
    string? Ip            // IP address
);
