/*
 * Creates a block from one user against another, saving it through the application DbContext and
 * reporting the outcome in a BlockUserResult instead of throwing. Self-blocks and an existing
 * non-deleted block in the same direction are refused before anything is written. A soft-deleted
 * earlier block does not count, so the same pair can be blocked again after an unblock. The tenant
 * comes from the context, with Guid.Empty used when there is no current tenant.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

public class BlockUserCommand : ICommand<BlockUserResult>
{
    public Guid BlockingUserId { get; set; }
    public Guid BlockedUserId { get; set; }
    public string? Reason { get; set; }
    public string BlockType { get; set; } = "Full";
}

public class BlockUserResult
{
    public bool Success { get; set; }
    public Guid BlockId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class BlockUserCommandHandler : ICommandHandler<BlockUserCommand, BlockUserResult>
{
    private readonly IApplicationDbContext _context;

    public BlockUserCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<BlockUserResult> HandleAsync(BlockUserCommand command, CancellationToken cancellationToken = default)
    {
        // Users cannot block themselves
        if (command.BlockingUserId == command.BlockedUserId)
        {
            return new BlockUserResult { Success = false, ErrorMessage = "Cannot block yourself" };
        }

        // The match is directional: A blocking B does not count as B having blocked A.
        var existingBlock = await _context.UserBlocks
            .FirstOrDefaultAsync(b =>
                b.BlockerUserId == command.BlockingUserId &&
                b.BlockedUserId == command.BlockedUserId &&
                b.DeletedAt == null,
                cancellationToken);

        if (existingBlock != null)
        {
            return new BlockUserResult { Success = false, ErrorMessage = "User is already blocked" };
        }

        // Without a current tenant the block is stored under Guid.Empty.
        var tenantId = _context.CurrentTenantId ?? Guid.Empty;

        var block = UserBlock.Create(
            command.BlockingUserId,
            command.BlockedUserId,
            tenantId,
            command.Reason);

        // Set after Create, straight from the command's string, which is "Full" when the caller
        // gives none.
        block.BlockType = command.BlockType;

        await _context.UserBlocks.AddAsync(block, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // The new block's Id is read only after SaveChangesAsync has completed.
        return new BlockUserResult { Success = true, BlockId = block.Id };
    }
}
