using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents the result of external certificate verification
/// </summary>
public record CertificateVerificationResult(
    bool IsValid,
    string HolderName,
    string CertificationName,
    CertificationTier Tier,
    DateTime? CompletedAt,
    DateTime? ExpiresAt);

/// <summary>
/// Represents the eligibility criteria check result
/// </summary>
public record CertificationEligibilityResult(
    bool IsEligible,
    List<string> MissingPrerequisites,
    decimal CurrentHours,
    decimal RequiredHours,
    decimal CurrentSuccessRate,
    decimal RequiredSuccessRate);
