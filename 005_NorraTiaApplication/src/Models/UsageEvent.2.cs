namespace NorraTia.Application.Models;

/// <summary>
/// Usage event entity for tracking user activity
/// </summary>
public class UsageEvent
{
    /// <summary>
    /// OccurredAt defaults to DateTime.UtcNow when the object is created, not when it is saved.
    /// </summary>
    public Guid UsageEventId { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// Category defaults to Business rather than the 0 value, Command.
    /// </summary>
    public UsageCategory Category { get; set; } = UsageCategory.Business;
    public Guid? UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    public Guid? AssetId { get; set; }
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Payload is free-form text, and every context field may be null for events that do not come
    /// from a request.
    /// </summary>
    public string? Payload { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Path { get; set; }
    public string? Referrer { get; set; }
}

/// <summary>
/// Usage categories for analytics
/// </summary>
public enum UsageCategory
{
    /// <summary>
    /// Values are explicit, so stored categories keep their meaning even if members are reordered.
    /// </summary>
    Command = 0,
    Query = 1,
    PageView = 2,
    Interaction = 3,
    Api = 4,
    External = 5,
    Business = 6,
    Error = 7,
    Session = 8,
    System = 9
}
