namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// A scheduled inspection past its due date.
/// </summary>
public class OverdueInspectionDto
{
    public Guid Id { get; set; }
    public Guid EquipmentId { get; set; }
    public string EquipmentName { get; set; } = string.Empty;
    public string InspectionName { get; set; } = string.Empty;
    public string? FraRegulation { get; set; }
    public string? FraInspectionType { get; set; }
    public string? RequiredCertificationCode { get; set; }
    public DateTime NextDueDate { get; set; }
    public int DaysOverdue { get; set; }
    public DateTime? LastPerformedDate { get; set; }
}

/// <summary>
/// Counts, costs and funding over an organisation's restoration projects; CompletionRate is a
/// percentage.
/// </summary>
public class RestorationProjectSummaryDto
{
    public int TotalProjectCount { get; set; }
    public int ActiveProjectCount { get; set; }
    public int CompletedProjectCount { get; set; }
    public decimal TotalEstimatedCost { get; set; }
    public decimal TotalActualCost { get; set; }
    public decimal TotalDonationsReceived { get; set; }
    public decimal TotalGrantsReceived { get; set; }
    public decimal CompletionRate { get; set; }
}

/// <summary>
/// A member holding an operator certification.
/// </summary>
public class CertifiedPersonDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string CertificationType { get; set; } = string.Empty;
    public int CertificationLevel { get; set; }
    public DateTime EarnedDate { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
}
