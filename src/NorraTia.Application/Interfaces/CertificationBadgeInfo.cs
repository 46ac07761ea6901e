/*
 * Mutable data holder that gathers what a certification badge shows: certificate identity, name,
 * department, tier, multiplier, year earned and optional styling.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Display information for a certification badge
/// </summary>
public class CertificationBadgeInfo
{
    public Guid CertificateId { get; set; }
    public string CertificationName { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string TierName { get; set; } = string.Empty;
    /// <summary>
    /// Plain int with no range checked here.
    /// </summary>
    public int TierLevel { get; set; }
    public decimal Multiplier { get; set; }
    public int YearEarned { get; set; }
    public string? IconClass { get; set; }
    public string? BadgeColor { get; set; }
}
