/*
 * Lists the active participants of an ops session within the caller's organization. The handler
 * first checks that the session exists, belongs to the current tenant and is not soft-deleted. It
 * then reads that session's participants, ordered by join time, into DTOs. A missing tenant or
 * session yields Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetOpsSessionParticipantsQuery : IQuery<GetOpsSessionParticipantsResult>
{
    public Guid OpsSessionId { get; set; }
}

public class GetOpsSessionParticipantsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Initialized empty, so failure results carry an empty list rather than null.
    /// </summary>
    public List<OpsSessionParticipantDto> Participants { get; set; } = new();
}

public class GetOpsSessionParticipantsQueryHandler : IQueryHandler<GetOpsSessionParticipantsQuery, GetOpsSessionParticipantsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetOpsSessionParticipantsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GetOpsSessionParticipantsResult> HandleAsync(GetOpsSessionParticipantsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Null and Guid.Empty both count as no organization context.
        if (tenantId == null || tenantId == Guid.Empty)
        {
            return new GetOpsSessionParticipantsResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        // The tenant filter applies to the session only; the participant query below filters by
        // session id alone, so this guard keeps other organizations' participants out.
        var sessionExists = await _context.OpsSessions
            .AnyAsync(s => s.Id == query.OpsSessionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);
        if (!sessionExists)
        {
            return new GetOpsSessionParticipantsResult { Success = false, ErrorMessage = "Session not found" };
        }

        // Read-only, so untracked; inactive participants are skipped and both enums are returned
        // as their names.
        var participants = await _context.OpsSessionParticipants
            .AsNoTracking()
            .Where(p => p.OpsSessionId == query.OpsSessionId && p.IsActive)
            .OrderBy(p => p.JoinedAtUtc)
            .Select(p => new OpsSessionParticipantDto
            {
                Id = p.Id,
                DisplayName = p.DisplayName,
                ParticipantType = p.ParticipantType.ToString(),
                AuthorityLevel = p.AuthorityLevel.ToString(),
                JoinedAtUtc = p.JoinedAtUtc
            })
            .ToListAsync(cancellationToken);

        return new GetOpsSessionParticipantsResult { Success = true, Participants = participants };
    }
}
