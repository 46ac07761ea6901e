namespace NorraTia.Application.Common;

/// <summary>
/// Result of a DPP token refresh operation
/// </summary>
public class DppTokenRefreshResult
{
    /// <summary>
    /// Indicates if the refresh was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// New access token from DPP
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Refresh token if returned by DPP
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Expiration date of the new token
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Error message if refresh failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
