/*
 * Reads every panel template whose DeletedAt is null, sorted by Name, and maps each one to a
 * PanelTemplateDto inside the database query, so only the listed columns are fetched. The handler
 * never throws to its caller. Success or failure is reported through the Success flag on the
 * result, with a fixed message on failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Result of getting panel templates
/// </summary>
public class GetPanelTemplatesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so a failed result still carries a non-null collection. Callers
    /// should check Success rather than treat an empty list as an error.
    /// </summary>
    public List<PanelTemplateDto> Templates { get; set; } = new();
}

/// <summary>
/// Handler for getting all available panel templates
/// </summary>
public class GetPanelTemplatesQueryHandler : IQueryHandler<GetPanelTemplatesQuery, GetPanelTemplatesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPanelTemplatesQueryHandler> _logger;

    public GetPanelTemplatesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPanelTemplatesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetPanelTemplatesResult> HandleAsync(
        GetPanelTemplatesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The DeletedAt filter skips soft-deleted rows. The Select projection runs as part of
            // the translated query, and an empty table yields Success true with an empty list.
            var templates = await _context.PanelTemplates
                .Where(t => t.DeletedAt == null)
                .OrderBy(t => t.Name)
                .Select(t => new PanelTemplateDto
                {
                    Id = t.Id,
                    Name = t.Name,
                    Description = t.Description,
                    ThumbnailUrl = t.ThumbnailUrl,
                    PanelType = t.PanelType,
                    TrackCount = t.TrackCount,
                    TurnoutCount = t.TurnoutCount,
                    SignalCount = t.SignalCount
                })
                .ToListAsync(cancellationToken);

            return new GetPanelTemplatesResult
            {
                Success = true,
                Templates = templates
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged with its details
            // and replaced by a generic message, so exception text does not reach the caller.
            _logger.LogError(ex, "Error getting panel templates");
            return new GetPanelTemplatesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving panel templates"
            };
        }
    }
}
