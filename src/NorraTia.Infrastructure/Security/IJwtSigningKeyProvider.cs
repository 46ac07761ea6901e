using Microsoft.IdentityModel.Tokens;

namespace NorraTia.Infrastructure.Security;

/// <summary>
/// Sign-in token key source; validation must accept previous keys as well as the current one.
/// </summary>
public interface IJwtSigningKeyProvider
{
    /// <summary>
    /// Returns the active signing credentials (loaded from DB or auto-generated).
    /// </summary>
    Task<SigningCredentials> GetSigningCredentialsAsync();

    /// <summary>
    /// Returns validation parameters including both current AND previous keys,
    /// so tokens signed with an old key (during rotation) still validate.
    /// </summary>
    Task<TokenValidationParameters> GetValidationParametersAsync();
}
