/*
 * Returns the export templates a user in an organization can choose from, as DTOs. HandleAsync
 * narrows one query over the injected context by organization, excludes soft-deleted rows, applies
 * an optional entity-type filter, and keeps either the user's own templates or those plus shared
 * ones. It then orders, projects and loads the result. Any exception is logged and returned as a
 * failed Result instead of being thrown.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Export;

/// <summary>
/// Handler for getting export templates
/// </summary>
public class GetExportTemplatesQueryHandler : IQueryHandler<GetExportTemplatesQuery, Result<List<ExportTemplateDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExportTemplatesQueryHandler> _logger;

    public GetExportTemplatesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetExportTemplatesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<List<ExportTemplateDto>>> HandleAsync(
        GetExportTemplatesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var templatesQuery = _context.ExportTemplates
                .Where(t => t.OrganizationId == query.OrganizationId && !t.DeletedAt.HasValue);

            // A null or empty EntityType skips this filter, so templates of every entity type are
            // returned.
            if (!string.IsNullOrEmpty(query.EntityType))
            {
                templatesQuery = templatesQuery.Where(t => t.EntityType == query.EntityType);
            }

            // Shared templates from other users are still limited to this organization by the
            // first filter.
            if (query.IncludeShared)
            {
                // Include user's templates and shared templates from the organization
                templatesQuery = templatesQuery.Where(t => t.UserId == query.UserId || t.IsShared);
            }
            else
            {
                // Only user's own templates
                templatesQuery = templatesQuery.Where(t => t.UserId == query.UserId);
            }

            // Defaults come first, then higher UseCount, then Name; e.g. two non-default templates
            // used 5 and 2 times list the 5 first. Columns falls back to an empty list when the
            // stored JSON deserializes to null.
            var templates = await templatesQuery
                .OrderByDescending(t => t.IsDefault)
                .ThenByDescending(t => t.UseCount)
                .ThenBy(t => t.Name)
                .Select(t => new ExportTemplateDto
                {
                    Id = t.Id,
                    Name = t.Name,
                    Description = t.Description,
                    EntityType = t.EntityType,
                    Columns = JsonSerializer.Deserialize<List<string>>(t.ColumnsJson, (JsonSerializerOptions?)null) ?? new List<string>(),
                    SortColumn = t.SortColumn,
                    SortDirection = t.SortDirection,
                    DefaultFormat = t.DefaultFormat,
                    IsDefault = t.IsDefault,
                    IsShared = t.IsShared,
                    IsOwner = t.UserId == query.UserId,
                    UseCount = t.UseCount,
                    LastUsedAt = t.LastUsedAt,
                    CreatedAt = t.CreatedAt
                })
                .ToListAsync(cancellationToken);

            return Result<List<ExportTemplateDto>>.Success(templates);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting export templates for org {OrgId}", query.OrganizationId);
            // The exception message is passed into the failure text.
            return Result<List<ExportTemplateDto>>.Failure($"Failed to get templates: {ex.Message}");
        }
    }
}
