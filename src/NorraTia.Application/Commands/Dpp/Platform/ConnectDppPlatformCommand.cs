/*
 * Carries the input for connecting a social platform account for an organization, meaning the
 * tokens, an optional expiry, the account's identity and its granted scopes. It also defines the
 * reply, which reports success, the connection identifier, the platform, a status text, the
 * account name or an error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Dpp.Platform;

/// <summary>
/// Command to connect a social platform account
/// </summary>
public class ConnectDppPlatformCommand : NorraTia.SharedKernel.ICommand<ConnectDppPlatformResult>
{
    public Guid OrganizationId { get; set; }
    public DppPlatform Platform { get; set; }
    public string AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public string? ExternalAccountId { get; set; }
    public string? AccountName { get; set; }
    public string? AccountHandle { get; set; }
    public string? ProfilePictureUrl { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add scopes without creating the list first.
    /// </summary>
    public List<string> Scopes { get; set; } = new();
}

public class ConnectDppPlatformResult
{
    public bool Success { get; set; }
    public Guid ConnectionId { get; set; }
    public DppPlatform Platform { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? AccountName { get; set; }
    public string? ErrorMessage { get; set; }
}
