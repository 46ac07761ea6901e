using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

/// <summary>
/// Query to get an organization by ID.
/// </summary>
public class GetOrganizationByIdQuery : IQuery<OrganizationDto>
{
    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Initializes a new instance of the GetOrganizationByIdQuery class.
    /// </summary>
    /// <param name="id">The organization ID.</param>
    public GetOrganizationByIdQuery(Guid id)
    {
        Id = id;
    }
}

/// <summary>
/// Handler for getting an organization by ID.
/// </summary>
public class GetOrganizationByIdHandler : IQueryHandler<GetOrganizationByIdQuery, OrganizationDto?>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly ILogger<GetOrganizationByIdHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the GetOrganizationByIdHandler.
    /// </summary>
    public GetOrganizationByIdHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        ILogger<GetOrganizationByIdHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Handles the query.
    /// </summary>
    public async Task<OrganizationDto?> HandleAsync(GetOrganizationByIdQuery query, CancellationToken cancellationToken = default)
    {
        // Failures are logged with the organization id and rethrown unchanged, so callers still
        // see the original exception.
        try
        {
            var organization = await _unitOfWork.Organizations.GetByIdAsync(query.Id, cancellationToken);

            // A missing organization yields null, not an exception; callers must handle the null
            // result.
            if (organization == null)
            {
                _logger.LogWarning("Organization not found: {OrganizationId}", query.Id);
                return null;
            }

            // The mapped DTO's counts are overwritten below, so any count set by the mapping is
            // discarded.
            var dto = _mapper.Map<OrganizationDto>(organization);

            // Calculate counts
            dto.MemberCount = await _unitOfWork.OrganizationMemberships.CountAsync(
                m => m.OrganizationId == query.Id && m.DeletedAt == null,
                cancellationToken);

            // Only rolling stock not soft-deleted is counted, matching the member count rule
            // above.
            dto.InventoryCount = await _unitOfWork.RollingStocks.CountAsync(
                rs => rs.OrganizationId == query.Id && rs.DeletedAt == null,
                cancellationToken);

            return dto;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting organization: {OrganizationId}", query.Id);
            throw;
        }
    }
}
