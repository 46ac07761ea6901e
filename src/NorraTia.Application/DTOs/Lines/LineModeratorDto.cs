namespace NorraTia.Application.DTOs.Lines;

/// <summary>
/// A moderator (or the owner) of a line.
/// </summary>
public class LineModeratorDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }
    public string Role { get; set; } = string.Empty;
}
