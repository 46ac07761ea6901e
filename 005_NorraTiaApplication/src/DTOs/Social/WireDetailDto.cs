namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A wire with its most recent signals, platform talk and routes, and the reader's own reaction.
/// </summary>
public class WireDetailDto : WireDto
{
    public List<SignalDto> RecentSignals { get; set; } = new();
    public List<PlatformTalkDto> RecentPlatformTalk { get; set; } = new();
    public List<RouteDto> RecentRoutes { get; set; } = new();
    public string? UserReactionType { get; set; }
}

/// <summary>
/// A reaction (signal) given to a wire.
/// </summary>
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
