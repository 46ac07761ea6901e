namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A wire with its most recent signals, platform talk and routes.
/// </summary>
public class WireDetailDto : WireDto
{
    public List<SignalDto> RecentSignals { get; set; } = new();
    public List<PlatformTalkDto> RecentPlatformTalk { get; set; } = new();
    public List<RouteDto> RecentRoutes { get; set; } = new();
    /// <summary>Null when the viewer has not given a signal.</summary>
    public string? UserReactionType { get; set; }
}

public class SignalDto
{
    public Guid Id { get; set; }
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatarUrl { get; set; }
    public string ReactionType { get; set; } = string.Empty;
    public DateTime SignaledAt { get; set; }
    public string PublicId { get; set; } = string.Empty;
}
