/*
 * Validates and handles a request to create an engineering work window on a layout for the current
 * tenant. The validator rejects empty ids and dates, unknown window types and end times not after
 * the start. The handler then checks the tenant, builds the entity through WorkWindow.Create,
 * saves it and returns its id and status.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>
/// Requests a new engineering work window or possession.
/// </summary>
public record CreateWorkWindowCommand : ICommand<Result<WorkWindowActionResult>>
{
    public Guid LayoutId { get; init; }
    public WorkWindowType WindowType { get; init; }
    public DateTime PlannedStart { get; init; }
    public DateTime PlannedEnd { get; init; }
    public Guid? EdgeId { get; init; }
    public Guid? GangId { get; init; }
    public Guid? RequestedByUserId { get; init; }
}

public class CreateWorkWindowCommandValidator : AbstractValidator<CreateWorkWindowCommand>
{
    public CreateWorkWindowCommandValidator()
    {
        RuleFor(x => x.LayoutId).NotEmpty();
        RuleFor(x => x.WindowType).IsInEnum();
        // NotEmpty on a DateTime rejects only the default value, so an unset start or end fails
        // here.
        RuleFor(x => x.PlannedStart).NotEmpty();
        RuleFor(x => x.PlannedEnd).NotEmpty();
        // GreaterThan is strict: a start and an end both at 08:00 fail, while an end of 08:01
        // passes.
        RuleFor(x => x.PlannedEnd)
            .GreaterThan(x => x.PlannedStart)
            .WithMessage("PlannedEnd must be after PlannedStart.");
    }
}

/// <summary>
/// Creates a work window for the current tenant.
/// </summary>
public class CreateWorkWindowCommandHandler : ICommandHandler<CreateWorkWindowCommand, Result<WorkWindowActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public CreateWorkWindowCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<WorkWindowActionResult>> HandleAsync(
        CreateWorkWindowCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // An empty tenant id stops the request before any entity is built or stored.
        if (tenantId == Guid.Empty)
            return Result<WorkWindowActionResult>.Failure("No active tenant.");

        // Repeats the validator's LayoutId rule inside the handler, so the handler refuses an
        // empty layout on its own.
        if (command.LayoutId == Guid.Empty)
            return Result<WorkWindowActionResult>.Failure("LayoutId is required.");

        WorkWindow window;
        try
        {
            window = WorkWindow.Create(
                tenantId,
                command.LayoutId,
                command.WindowType,
                command.PlannedStart,
                command.PlannedEnd,
                command.EdgeId,
                command.GangId,
                command.RequestedByUserId);
        }
        catch (ArgumentException ex)
        {
            // Argument errors raised by WorkWindow.Create become a failed result carrying their
            // message, and nothing is added or saved.
            return Result<WorkWindowActionResult>.Failure(ex.Message);
        }

        _context.WorkWindows.Add(window);
        await _context.SaveChangesAsync(cancellationToken);

        return Result<WorkWindowActionResult>.Success(WorkWindowActionResult.From(window));
    }
}
