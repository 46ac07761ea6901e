/*
 * Validates and handles the denial of an existing work window. The handler loads the window only
 * if it belongs to the current tenant, asks the entity to move to the denied state, saves, and
 * returns the new status.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>
/// Denies a requested work window.
/// </summary>
public record DenyWorkWindowCommand : ICommand<Result<WorkWindowActionResult>>
{
    public Guid WorkWindowId { get; init; }
    public Guid? DeniedByUserId { get; init; }
}

public class DenyWorkWindowCommandValidator : AbstractValidator<DenyWorkWindowCommand>
{
    public DenyWorkWindowCommandValidator()
    {
        RuleFor(x => x.WorkWindowId).NotEmpty();
    }
}

public class DenyWorkWindowCommandHandler : ICommandHandler<DenyWorkWindowCommand, Result<WorkWindowActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DenyWorkWindowCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<WorkWindowActionResult>> HandleAsync(
        DenyWorkWindowCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.WorkWindowId == Guid.Empty)
            return Result<WorkWindowActionResult>.Failure("WorkWindowId is required.");

        // The shared loader returns either a window or an error text, never both, so error! is
        // non-null whenever window is null.
        var (window, error) = await EngineeringCommandSupport.LoadOwnedWorkWindowAsync(
            _context, _tenantService, command.WorkWindowId, cancellationToken);
        if (window is null)
            return Result<WorkWindowActionResult>.Failure(error!);

        try
        {
            window.Deny(command.DeniedByUserId);
        }
        catch (InvalidOperationException ex)
        {
            // When Deny rejects the change with an InvalidOperationException, the handler returns
            // before SaveChangesAsync, so nothing is written.
            return Result<WorkWindowActionResult>.Failure(ex.Message);
        }

        // Saving after Deny persists the loaded window's new status, which the result then
        // reports.
        await _context.SaveChangesAsync(cancellationToken);
        return Result<WorkWindowActionResult>.Success(WorkWindowActionResult.From(window));
    }
}
