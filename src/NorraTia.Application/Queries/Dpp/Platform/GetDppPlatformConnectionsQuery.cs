/*
 * Returns every platform connection of the current tenant that has no DeletedAt value. The query
 * carries no parameters because the tenant comes from the tenant service. Each connection is
 * mapped to a DTO with a display status and a flag for tokens nearing expiry.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Platform;

public class GetDppPlatformConnectionsQuery : IQuery<GetDppPlatformConnectionsResult>
{
    // No parameters - uses tenant context from ITenantService
}

public class GetDppPlatformConnectionsResult
{
    public List<PlatformConnectionDto> Connections { get; set; } = [];
}

public class PlatformConnectionDto
{
    public Guid ConnectionId { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty; // Connected, Disconnected, Expired, Error
    public string? AccountName { get; set; }
    public string? AccountId { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    /// <summary>
    /// True when the token expires within seven days of the query time, which includes tokens that
    /// have already expired. False when no expiry is stored.
    /// </summary>
    public bool IsTokenExpiringSoon { get; set; }
    public string? LastSyncError { get; set; }
}

public class GetDppPlatformConnectionsQueryHandler : IQueryHandler<GetDppPlatformConnectionsQuery, GetDppPlatformConnectionsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDppPlatformConnectionsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GetDppPlatformConnectionsResult> HandleAsync(GetDppPlatformConnectionsQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;

        // The rows are only read and mapped, never saved, so change tracking is switched off.
        var connections = await _context.DppPlatformConnections
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // The time is taken once, so every connection is checked against the same instant.
        var now = DateTime.UtcNow;
        const int expirationWarningDays = 7;

        // Any status other than Connected, Expired or Error is reported as "Disconnected". For the
        // expiry flag, a token expiring in 10 days gives 10 - 7 = 3 days from now, which is later
        // than now, so the flag is false. At 5 days, 5 - 7 gives a point 2 days ago, so the flag
        // is true.
        return new GetDppPlatformConnectionsResult
        {
            Connections = connections.Select(c => new PlatformConnectionDto
            {
                ConnectionId = c.Id,
                Platform = c.Platform.ToString(),
                Status = c.Status switch
                {
                    ConnectionStatus.Connected => "Connected",
                    ConnectionStatus.Expired => "Expired",
                    ConnectionStatus.Error => "Error",
                    _ => "Disconnected"
                },
                AccountName = c.ExternalAccountName,
                AccountId = c.ExternalAccountId,
                LastSyncAt = c.LastSyncAt,
                TokenExpiresAt = c.TokenExpiresAt,
                IsTokenExpiringSoon = c.TokenExpiresAt.HasValue && c.TokenExpiresAt.Value.AddDays(-expirationWarningDays) <= now,
                LastSyncError = c.LastSyncError
            }).ToList()
        };
    }
}
