using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.AssetTemplates;

/// <summary>
/// Handler for GetUserTemplatesQuery
/// </summary>
public class GetUserTemplatesQueryHandler : IQueryHandler<GetUserTemplatesQuery, List<AssetTemplateDto>>
{
    private readonly IApplicationDbContext _context;

    public GetUserTemplatesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The user's own templates in the organization and, unless IncludeShared is false, the ones
    /// other members shared; deleted templates are left out. Ordered by name.
    /// </summary>
    public async Task<List<AssetTemplateDto>> HandleAsync(
        GetUserTemplatesQuery query,
        CancellationToken cancellationToken = default)
    {
        var templates = await _context.AssetTemplates
            .Where(t => t.OrganizationId == query.OrganizationId && t.DeletedAt == null
                && (t.UserId == query.UserId || (query.IncludeShared && t.IsShared)))
            .OrderBy(t => t.Name)
            .Select(t => new
            {
                Dto = new AssetTemplateDto
                {
                    Id = t.Id,
                    Name = t.Name,
                    Description = t.Description,
                    TemplateData = t.TemplateData,
                    IsShared = t.IsShared,
                    IsOwner = t.UserId == query.UserId,
                    Scale = t.Scale,
                    Type = t.Type,
                    Manufacturer = t.Manufacturer,
                    UsageCount = t.UsageCount,
                    LastUsedAt = t.LastUsedAt,
                    CreatedAt = t.CreatedAt
                },
                CreatedBy = t.UserId
            })
            .ToListAsync(cancellationToken);

        // Creator names are looked up apart, so a template whose creator has no user row here is
        // still listed (with an empty name).
        var creatorIds = templates.Select(t => t.CreatedBy).Distinct().ToList();
        var names = await _context.Users
            .Where(u => creatorIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName ?? u.UserName ?? string.Empty, cancellationToken);

        return templates.Select(t =>
        {
            t.Dto.CreatedByName = names.GetValueOrDefault(t.CreatedBy, string.Empty);
            return t.Dto;
        }).ToList();
    }
}
