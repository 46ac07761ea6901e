namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// Whether one user holds the certification a maintenance record requires.
/// </summary>
public class CertificationStatusDto
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string RequiredCertificationCode { get; set; } = string.Empty;
    public bool HasCertification { get; set; }
    public bool IsExpired { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? CertificationLevel { get; set; }
    public string Status { get; set; } = string.Empty;
}
