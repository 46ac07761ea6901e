/*
 * Lists the mine-block cards of one layout in the current organization and leaves out soft-deleted
 * cards. Cards are ordered by their mine industry's name and then by block identifier, so blocks
 * of the same mine sit together. The query holds only the layout id. The handler checks the
 * tenant, projects each card into a list DTO with the mine's name and wraps the rows in a result
 * object. A missing tenant or any exception returns Success false with a fixed message, and
 * exceptions are logged with the layout id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Paperwork;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListMineBlockCardsQuery : IQuery<ListMineBlockCardsResult>
{
    public Guid LayoutId { get; set; }
}

public class ListMineBlockCardsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts empty, so a failed result still has a usable collection; success replaces it with the
    /// fetched blocks.
    /// </summary>
    public List<MineBlockCardListDto> Blocks { get; set; } = new();
}

public class ListMineBlockCardsQueryHandler : IQueryHandler<ListMineBlockCardsQuery, ListMineBlockCardsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListMineBlockCardsQueryHandler> _logger;

    public ListMineBlockCardsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListMineBlockCardsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListMineBlockCardsResult> HandleAsync(ListMineBlockCardsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // No tenant means failure before any query runs.
            if (!tenantId.HasValue)
            {
                return new ListMineBlockCardsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Both the first sort key and MineIndustryName read through the MineIndustry
            // navigation, so the database joins the industry for ordering and output; ThenBy
            // orders blocks within one mine.
            var blocks = await _context.MineBlockCards
                .Where(m =>
                    m.OrganizationId == tenantId.Value &&
                    m.LayoutId == query.LayoutId &&
                    m.DeletedAt == null)
                .OrderBy(m => m.MineIndustry.Name)
                .ThenBy(m => m.BlockIdentifier)
                .Select(m => new MineBlockCardListDto
                {
                    Id = m.Id,
                    MineIndustryId = m.MineIndustryId,
                    MineIndustryName = m.MineIndustry.Name,
                    BlockIdentifier = m.BlockIdentifier,
                    CarType = m.CarType,
                    CarCount = m.CarCount,
                    Commodity = m.Commodity
                })
                .ToListAsync(cancellationToken);

            return new ListMineBlockCardsResult
            {
                Success = true,
                Blocks = blocks
            };
        }
        catch (Exception ex)
        {
            // Any exception is logged with the layout id and turned into a generic failure result.
            _logger.LogError(ex, "Error listing mine-block cards for layout {LayoutId}", query.LayoutId);
            return new ListMineBlockCardsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing mine-block cards"
            };
        }
    }
}
