/*
 * Resolves one open settlement dispute by accepting it, which rewrites the disputed line item's
 * amounts, or by rejecting it, which leaves amounts alone. The validator checks the command's
 * shape. The handler then reloads the dispute, checks that the actor may manage interchange for
 * the batch owner organization, and loads the parent batch before applying the decision. If no
 * other dispute on that batch is still open and the batch is Disputed, it recomputes the batch
 * total from its line items and submits the batch again. Every change is saved by a single
 * SaveChangesAsync at the end, which no failure return reaches.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Economy;

public record ResolveSettlementDisputeCommand : ICommand<Result<ResolveSettlementDisputeResult>>
{
    public Guid DisputeId { get; init; }
    public SettlementDisputeDecision Decision { get; init; }
    public string? ResolutionNote { get; init; }

    // Used only when Decision == Accept; Reject leaves amounts unchanged.
    public long? AdjustedGrossMicroCents { get; init; }
    public long? AdjustedNetMicroCents { get; init; }
    /// <summary>
    /// When null on Accept, the line item keeps its current junction interchange fee.
    /// </summary>
    public long? AdjustedJunctionFeeMicroCents { get; init; }

    /// <summary>
    /// Used both for the authorization check and, as a string, as the resolver recorded on the
    /// dispute.
    /// </summary>
    public Guid ActingUserId { get; init; }
}

public record ResolveSettlementDisputeResult
{
    public Guid DisputeId { get; init; }
    /// <summary>
    /// Copied from the dispute's Status string after Accept or Reject has run.
    /// </summary>
    public string DisputeStatus { get; init; } = string.Empty;
    public Guid IssSettlementBatchId { get; init; }
    public string BatchStatus { get; init; } = string.Empty;

    // True when this resolve drove the parent IssSettlementBatch from Disputed
    // back to Submitted (this was the last open dispute and all line items
    // now sum to the batch total again).
    public bool BatchResubmitted { get; init; }
}

public class ResolveSettlementDisputeCommandValidator : AbstractValidator<ResolveSettlementDisputeCommand>
{
    public ResolveSettlementDisputeCommandValidator()
    {
        RuleFor(x => x.DisputeId).NotEmpty();
        RuleFor(x => x.ActingUserId).NotEmpty();
        RuleFor(x => x.Decision).IsInEnum();
        RuleFor(x => x.ResolutionNote).MaximumLength(1000);

        // Accept needs both amounts, each non-negative, with net not above gross; for example,
        // gross 500 and net 600 fails. The junction fee is not checked here.
        When(x => x.Decision == SettlementDisputeDecision.Accept, () =>
        {
            RuleFor(x => x.AdjustedGrossMicroCents).NotNull().GreaterThanOrEqualTo(0);
            RuleFor(x => x.AdjustedNetMicroCents).NotNull().GreaterThanOrEqualTo(0);
            When(x => x.AdjustedGrossMicroCents.HasValue && x.AdjustedNetMicroCents.HasValue,
                () => RuleFor(x => x.AdjustedNetMicroCents!.Value)
                    .LessThanOrEqualTo(x => x.AdjustedGrossMicroCents!.Value));
        });
    }
}

public class ResolveSettlementDisputeCommandHandler : ICommandHandler<ResolveSettlementDisputeCommand, Result<ResolveSettlementDisputeResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IInterchangeAuthorizationService _authz;
    private readonly ILogger<ResolveSettlementDisputeCommandHandler> _logger;

    public ResolveSettlementDisputeCommandHandler(
        IApplicationDbContext context,
        IInterchangeAuthorizationService authz,
        ILogger<ResolveSettlementDisputeCommandHandler> logger)
    {
        _context = context;
        _authz = authz;
        _logger = logger;
    }

    public async Task<Result<ResolveSettlementDisputeResult>> HandleAsync(ResolveSettlementDisputeCommand command, CancellationToken cancellationToken = default)
    {
        // The handler repeats this check, so a call that skips the validator still fails before
        // any query.
        if (command.DisputeId == Guid.Empty)
        {
            return Result<ResolveSettlementDisputeResult>.Failure("DisputeId is required.");
        }

        // IgnoreQueryFilters turns off the context's global filters, so soft-deleted rows are
        // excluded by the explicit DeletedAt test instead.
        var dispute = await _context.SettlementDisputes
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(d => d.Id == command.DisputeId && d.DeletedAt == null, cancellationToken);

        if (dispute == null)
        {
            return Result<ResolveSettlementDisputeResult>.Failure($"Dispute {command.DisputeId} not found.");
        }

        if (!dispute.IsOpen)
        {
            return Result<ResolveSettlementDisputeResult>.Failure(
                $"Dispute is already resolved ({dispute.Status}).");
        }

        // Permission is checked against the batch owner organization stored on the dispute, not
        // against the actor's own organization.
        var allowed = await _authz.CanManageOrgInterchangeAsync(command.ActingUserId, dispute.BatchOwnerOrganizationId, cancellationToken);
        if (!allowed)
        {
            return Result<ResolveSettlementDisputeResult>.Failure(
                "Not authorized to resolve disputes for the batch owner organization.");
        }

        var batch = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(b => b.Id == dispute.IssSettlementBatchId && b.DeletedAt == null, cancellationToken);

        if (batch == null)
        {
            return Result<ResolveSettlementDisputeResult>.Failure("Parent settlement batch not found.");
        }

        if (command.Decision == SettlementDisputeDecision.Accept)
        {
            // Binds gross and net as non-null values and fails if either is missing, even when the
            // validator did not run.
            if (command.AdjustedGrossMicroCents is not { } gross
                || command.AdjustedNetMicroCents is not { } net)
            {
                return Result<ResolveSettlementDisputeResult>.Failure(
                    "Adjusted amounts are required to accept a dispute.");
            }

            var lineItem = await _context.IssSettlementLineItems
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(l => l.Id == dispute.IssSettlementLineItemId && l.DeletedAt == null, cancellationToken);

            if (lineItem == null)
            {
                return Result<ResolveSettlementDisputeResult>.Failure("Disputed line item not found.");
            }

            try
            {
                // ArgumentException from UpdateAmounts becomes a failure result. Nothing is saved,
                // although the tracked line item may already hold partial changes.
                lineItem.UpdateAmounts(
                    gross,
                    net,
                    command.AdjustedJunctionFeeMicroCents ?? lineItem.JunctionInterchangeFeeMicroCents);
            }
            catch (ArgumentException ex)
            {
                return Result<ResolveSettlementDisputeResult>.Failure("Invalid adjusted amounts: " + ex.Message);
            }

            dispute.Accept(command.ActingUserId.ToString(), command.ResolutionNote);
        }
        else
        {
            dispute.Reject(command.ActingUserId.ToString(), command.ResolutionNote);
        }

        // Excludes this dispute by id because its new status is not saved yet, so the database
        // still stores it as Open. Status is stored as text and compared with the enum name.
        var remainingOpen = await _context.SettlementDisputes
            .IgnoreQueryFilters()
            .CountAsync(d => d.DeletedAt == null
                             && d.IssSettlementBatchId == batch.Id
                             && d.Id != dispute.Id
                             && d.Status == SettlementDisputeStatus.Open.ToString(),
                cancellationToken);

        var resubmitted = false;
        // With two open disputes on a Disputed batch, resolving the first leaves a count of 1 and
        // no resubmit; resolving the second gives 0 and triggers it.
        if (remainingOpen == 0 && batch.BatchStatus == IssBatchStatus.Disputed)
        {
            // With EF Core's default tracking, the line item changed above comes back as the same
            // tracked instance, so its new net amount enters the sum before saving.
            var lineItems = await _context.IssSettlementLineItems
                .IgnoreQueryFilters()
                .Where(l => l.DeletedAt == null && l.IssSettlementBatchId == batch.Id)
                .ToListAsync(cancellationToken);

            // The batch total is the sum of the live line items' net amounts; for example, items
            // of 300 and 450 give 750.
            var newTotal = lineItems.Sum(l => l.NetAmountMicroCents);
            batch.RecomputeTotal(newTotal);
            batch.Submit(null);
            resubmitted = true;
        }

        // Persists the line item, dispute and batch changes together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Resolved settlement dispute {DisputeId} as {Decision}; batch {BatchId} status {Status} (resubmitted={Resubmitted})",
            dispute.Id, command.Decision, batch.Id, batch.BatchStatus, resubmitted);

        return Result<ResolveSettlementDisputeResult>.Success(new ResolveSettlementDisputeResult
        {
            DisputeId = dispute.Id,
            DisputeStatus = dispute.Status,
            IssSettlementBatchId = batch.Id,
            BatchStatus = batch.BatchStatus.ToString(),
            BatchResubmitted = resubmitted
        });
    }
}
