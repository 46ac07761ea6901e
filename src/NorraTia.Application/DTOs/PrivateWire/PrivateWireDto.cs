namespace NorraTia.Application.DTOs.PrivateWire;

/// <summary>
/// A private wire (direct message) between two users, seen from the reader's side.
/// </summary>
public class PrivateWireDto
{
    public Guid Id { get; set; }
    public Guid FromUserId { get; set; }
    public string FromUserName { get; set; } = string.Empty;
    public string FromUserAvatarUrl { get; set; } = string.Empty;
    public Guid ToUserId { get; set; }
    public string ToUserName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool IsEdited { get; set; }
    public DateTime? EditedAt { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsOwnWire { get; set; }
}
