namespace NorraTia.Application.DTOs.Presence;

/// <summary>
/// The members of an organization who are online now.
/// </summary>
public class GetOnlineUsersResult
{
    public List<UserPresenceDto> OnlineUsers { get; set; } = new();
    public int TotalOnline { get; set; }
}
