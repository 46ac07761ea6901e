using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services.Authentication;

/// <summary>
/// MFA operations. Enabling and disabling each take a code to check before the change.
/// </summary>
public interface IMfaService
{
    Task<MfaSetupInfo> GenerateMfaSecretAsync(ApplicationUser user);
    Task<bool> ValidateMfaCodeAsync(ApplicationUser user, string code);
    /// <summary>
    /// Returns the new recovery codes as plain strings, or null when the code is wrong or the
    /// user could not be updated.
    /// </summary>
    Task<List<string>?> EnableMfaAsync(ApplicationUser user, string code);
    Task<bool> DisableMfaAsync(ApplicationUser user, string code);
    /// <summary>
    /// Returns new recovery codes as plain strings.
    /// </summary>
    Task<List<string>> GenerateRecoveryCodesAsync(ApplicationUser user);
    Task<bool> ValidateRecoveryCodeAsync(ApplicationUser user, string code);
}
