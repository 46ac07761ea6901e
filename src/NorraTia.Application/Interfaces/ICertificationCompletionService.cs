namespace NorraTia.Application.Interfaces;

/// <summary>
/// Handles certification completion lifecycle including auto-completion when all requirements are met.
/// </summary>
public interface ICertificationCompletionService
{
    /// <summary>
    /// Check if all requirements for certification completion are met.
    /// Checks modules completed, exams passed, minimum score, minimum hours.
    /// </summary>
    Task<CertificationRequirementsStatus> CheckRequirementsAsync(Guid certificateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check requirements and auto-complete if eligible.
    /// Called after each module or exam submission.
    /// Returns a result indicating whether completion occurred.
    /// </summary>
    Task<AutoCompleteResult> TryAutoCompleteAsync(Guid certificateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate a unique certificate number: {CODE}-{YEAR}-{SEQUENTIAL}
    /// Uses a database sequence for thread-safe uniqueness.
    /// </summary>
    Task<string> GenerateCertificateNumberAsync(string certificationCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate a random verification code for public certificate verification.
    /// </summary>
    string GenerateVerificationCode(int length);
}
