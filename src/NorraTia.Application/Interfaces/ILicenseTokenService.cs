/*
 * Generates a license token string from a set of claims.
 */
namespace NorraTia.Application.Interfaces;

public interface ILicenseTokenService
{
    Task<string> GenerateTokenAsync(LicenseTokenClaims claims, CancellationToken ct);
}
