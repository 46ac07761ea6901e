/*
 * Approves a work window for the current tenant. The command carries the window id and an optional
 * approving user, and the validator rejects an empty id. The handler loads the tenant-owned window
 * through the shared engineering support, calls its Approve method, saves, and returns a summary
 * built from the updated window. An empty id, a window that cannot be loaded, or an
 * InvalidOperationException from Approve each comes back as a failed Result rather than an
 * exception, and none of them saves anything.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>
/// Approves a <see cref="NorraTia.Domain.Entities.RailCommand.Engineering.WorkWindow"/>. The handler loads
/// the row scoped to the current tenant, delegates the mutation to the aggregate's <c>Approve()</c> method,
/// and persists.
/// </summary>
public record ApproveWorkWindowCommand : ICommand<Result<WorkWindowActionResult>>
{
    public Guid WorkWindowId { get; init; }
    /// <summary>
    /// Nullable and passed unchanged to Approve, so a missing approver is not rejected at this
    /// layer.
    /// </summary>
    public Guid? ApprovedByUserId { get; init; }
}

/// <summary>Validator for <see cref="ApproveWorkWindowCommand"/>.</summary>
public class ApproveWorkWindowCommandValidator : AbstractValidator<ApproveWorkWindowCommand>
{
    public ApproveWorkWindowCommandValidator()
    {
        RuleFor(x => x.WorkWindowId).NotEmpty();
    }
}

/// <summary>
/// Handler for <see cref="ApproveWorkWindowCommand"/>. Tenant isolation is enforced inside
/// <see cref="EngineeringCommandSupport.LoadOwnedWorkWindowAsync"/>.
/// </summary>
public class ApproveWorkWindowCommandHandler : ICommandHandler<ApproveWorkWindowCommand, Result<WorkWindowActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ApproveWorkWindowCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<WorkWindowActionResult>> HandleAsync(ApproveWorkWindowCommand command, CancellationToken cancellationToken = default)
    {
        // Checked again here so the handler does not depend on the validator having run first.
        if (command.WorkWindowId == Guid.Empty)
            return Result<WorkWindowActionResult>.Failure("WorkWindowId is required.");

        var (window, error) = await EngineeringCommandSupport.LoadOwnedWorkWindowAsync(_context, _tenantService, command.WorkWindowId, cancellationToken);
        // A null window means the lookup failed, and its paired error message is returned as-is;
        // the null-forgiving operator relies on the helper supplying a message whenever the window
        // is null.
        if (window == null)
            return Result<WorkWindowActionResult>.Failure(error!);

        try
        {
            window.Approve(command.ApprovedByUserId);
        }
        catch (InvalidOperationException ex)
        {
            // Rule violations raised by Approve become a failed Result, and the method returns
            // before SaveChangesAsync, so nothing is persisted.
            return Result<WorkWindowActionResult>.Failure(ex.Message);
        }

        // Reached only after Approve succeeds; the returned summary is then built from the
        // in-memory window.
        await _context.SaveChangesAsync(cancellationToken);

        return Result<WorkWindowActionResult>.Success(WorkWindowActionResult.From(window));
    }
}
