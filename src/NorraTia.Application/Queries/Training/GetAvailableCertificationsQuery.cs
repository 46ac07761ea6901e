/*
 * Holds the optional category, department, school and search filters for a certification listing
 * that returns CertificationListDto items, with IncludeUserStatus starting as true.
 */
using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

// === List Available Certifications ===

public class GetAvailableCertificationsQuery : IQuery<List<CertificationListDto>>
{
    public string? Category { get; set; }
    public string? Department { get; set; }
    public string? School { get; set; }
    public string? SearchTerm { get; set; }
    public bool IncludeUserStatus { get; set; } = true; // Include if user is certified
}
