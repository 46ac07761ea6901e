/*
 * Marks one rolling stock item as a duplicate of another within the current organization. The
 * handler validates both ids and sets the tenant on the unit of work. It then loads both items,
 * checks that each belongs to that organization, calls MarkAsDuplicate on the child and commits.
 * The updated child is mapped to a DTO. Every failure, including any exception thrown along the
 * way, is returned as a failed Result instead of propagating.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public sealed class SetDuplicateParentCommand : ICommand<Result<RollingStockDto>>
{
    public Guid ChildId { get; set; }
    public Guid ParentId { get; set; }
}

public sealed class SetDuplicateParentCommandHandler
    : ICommandHandler<SetDuplicateParentCommand, Result<RollingStockDto>>
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantService _tenantService;
    private readonly IMapper _mapper;
    private readonly ILogger<SetDuplicateParentCommandHandler> _logger;

    public SetDuplicateParentCommandHandler(
        IUnitOfWork uow,
        ITenantService tenantService,
        IMapper mapper,
        ILogger<SetDuplicateParentCommandHandler> logger)
    {
        _uow = uow;
        _tenantService = tenantService;
        _mapper = mapper;
        _logger = logger;
    }

    public async Task<Result<RollingStockDto>> HandleAsync(
        SetDuplicateParentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // If either id is Guid.Empty, the call fails before the tenant is read or the store is
            // queried.
            if (command.ChildId == Guid.Empty || command.ParentId == Guid.Empty)
                return Result<RollingStockDto>.Failure("ChildId and ParentId are required");

            var orgId = _tenantService.GetCurrentTenantId();
            // Guid.Empty stands for no organization context, so the call fails here before
            // anything is loaded.
            if (orgId == Guid.Empty)
                return Result<RollingStockDto>.Failure("No organization context available");

            // Enable tenant filter
            _uow.SetTenantId(orgId);

            // Load both entities — IDOR guard
            var child = await _uow.RollingStocks.GetByIdAsync(command.ChildId, cancellationToken);
            var parent = await _uow.RollingStocks.GetByIdAsync(command.ParentId, cancellationToken);
            // Both items are checked against orgId explicitly, in addition to the tenant set on
            // the unit of work. A null item and an item from another organization return the same
            // message.
            if (child == null || parent == null || child.OrganizationId != orgId || parent.OrganizationId != orgId)
            {
                // Don't distinguish "not found" from "wrong tenant" (avoid enumeration)
                return Result<RollingStockDto>.Failure("Items not found in this organization");
            }

            // Only the child changes. The parent is used solely for its Id.
            child.MarkAsDuplicate(parent.Id);

            // The commit runs before mapping, so a commit exception goes to the catch below and no
            // DTO is produced.
            await _uow.CommitAsync(cancellationToken);

            var dto = _mapper.Map<RollingStockDto>(child);
            return Result<RollingStockDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // The exception and both ids go only to the log. The caller receives a generic failure
            // message.
            _logger.LogError(ex, "Error setting duplicate parent for Child {Child} -> Parent {Parent}",
                command.ChildId, command.ParentId);
            return Result<RollingStockDto>.Failure("Failed to set duplicate parent");
        }
    }
}
