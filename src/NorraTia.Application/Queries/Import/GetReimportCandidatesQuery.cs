/*
 * Finds the current tenant's non-deleted layouts whose name exactly equals the imported file's
 * name minus its extension. The query carries only the file name, and the handler takes the tenant
 * from the tenant service. It returns an empty list without querying when there is no tenant or
 * the base name is blank.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Import;

/// <summary>
/// Returns existing layouts whose names match the imported file name,
/// so the UI can offer "Update existing layout" chip options.
/// </summary>
public class GetReimportCandidatesQuery : IQuery<List<ReimportCandidateDto>>
{
    public string FileName { get; set; } = string.Empty;
}

public record ReimportCandidateDto
{
    public Guid LayoutId { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}

public class GetReimportCandidatesQueryHandler : IQueryHandler<GetReimportCandidatesQuery, List<ReimportCandidateDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetReimportCandidatesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<ReimportCandidateDto>> HandleAsync(
        GetReimportCandidatesQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
            return new List<ReimportCandidateDto>();

        // Null is turned into an empty name first, and only the last extension is removed:
        // "yard.v2.xml" becomes "yard.v2", which must match a layout name exactly.
        var baseName = Path.GetFileNameWithoutExtension(query.FileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(baseName))
            return new List<ReimportCandidateDto>();

        // Layouts that were never updated sort by creation time, so the most recently touched
        // match comes first.
        return await _context.Layouts
            .Where(l => l.OrganizationId == tenantId.Value
                     && l.DeletedAt == null
                     && l.Name == baseName)
            .OrderByDescending(l => l.UpdatedAt ?? l.CreatedAt)
            .Select(l => new ReimportCandidateDto
            {
                LayoutId = l.Id,
                Name = l.Name,
                CreatedAt = l.CreatedAt,
                UpdatedAt = l.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
