using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Consist;

// ============================================================
// Input types
// ============================================================

/// <summary>
/// Represents a single member to add to a consist during formation.
/// </summary>
public class ConsistMemberInput
{
    /// <summary>
    /// Must name a locomotive of the same organization, not soft-deleted, and not in another active
    /// consist; the handler rejects duplicates within one request.
    /// </summary>
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// Orientation of this locomotive: "Forward" or "Reverse"
    /// </summary>
    public string Orientation { get; set; } = "Forward";

    /// <summary>
    /// Role of this locomotive: "Lead", "Intermediate", or "Trailing"
    /// </summary>
    public string Role { get; set; } = "Trailing";

    /// <summary>
    /// Optional per-locomotive speed trim: -100 to +100
    /// </summary>
    public int? SpeedTrimPercent { get; set; }

    /// <summary>
    /// Whether this locomotive's sound is muted.
    /// </summary>
    public bool IsMuted { get; set; }
}

// ============================================================
// Result type
// ============================================================

public class FormConsistResult
{
    /// <summary>
    /// On failure only ErrorMessage is set; ConsistId stays Guid.Empty and MembersAdded stays zero.
    /// </summary>
    public bool Success { get; set; }
    public Guid ConsistId { get; set; }
    /// <summary>
    /// The handler never fills this, so it is null even on success.
    /// </summary>
    public string? PublicId { get; set; }
    public string? ErrorMessage { get; set; }
    public int MembersAdded { get; set; }
}
