/*
 * A mutable property bag with no behaviour of its own. ExpiresIn and ExpiresAt are set
 * independently, and Scopes starts as an empty list rather than null.
 */
namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// Result of OAuth token exchange or refresh operation.
/// </summary>
public class OAuthTokenResult
{
    public bool Success { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public int ExpiresIn { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? AccountId { get; set; }
    public string? AccountName { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> Scopes { get; set; } = new();
}
