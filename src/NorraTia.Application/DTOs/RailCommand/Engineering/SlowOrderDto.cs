/*
 * Immutable, init-only snapshot of a slow order on one layout edge, holding restricted and normal
 * speeds in mph, affected length in feet, cause, status and when it was issued.
 */
namespace NorraTia.Application.DTOs.RailCommand.Engineering;

public sealed record SlowOrderDto
{
    public Guid Id { get; init; }
    public string PublicId { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    public Guid EdgeId { get; init; }
    public int RestrictedSpeedMph { get; init; }
    public int NormalSpeedMph { get; init; }
    public decimal AffectedLengthFt { get; init; }
    public string Cause { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime IssuedAt { get; init; }
    /// <summary>
    /// LiftedAt stays null until a value is set; Status is a free string, so nothing here ties it
    /// to LiftedAt.
    /// </summary>
    public DateTime? LiftedAt { get; init; }
    public Guid? IssuedByUserId { get; init; }
    public string? Reason { get; init; }
}
