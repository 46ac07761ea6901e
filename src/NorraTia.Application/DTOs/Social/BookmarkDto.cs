/*
 * Carries one user's bookmark of a wire, with an optional note, the bookmark time and optionally
 * the wire itself.
 */
namespace NorraTia.Application.DTOs.Social;

/// <summary>Bookmark response DTO.</summary>
public class BookmarkDto
{
    public Guid Id { get; set; }
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public string? Note { get; set; }
    public DateTime BookmarkedAt { get; set; }
    /// <summary>
    /// Nullable, so a bookmark can carry only WireId without the full wire.
    /// </summary>
    public WireDto? Wire { get; set; }
}
