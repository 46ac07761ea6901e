using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FluentValidation;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Counterparty raises a settlement dispute against a submitted interchange settlement batch
/// (the line's debtor). Client provides the line id (the dispute FK is to the line); the handler
/// derives the containing batch and checks org + authz off the parent.
///
/// Submitted → Disputed (+ SettlementDispute row created against the line).
///
/// Reason: free-text, mapped to the string `Reason` field on the handler's
/// `SettlementDispute.Create(...)` call.
/// </summary>
public record RaiseSettlementDisputeCommand : ICommand<Result<RaiseSettlementDisputeResult>>
{
    /// <summary>The debtor line whose surfaced shortfall is being disputed (the dispute FK target).
    /// (The handler derives the containing batch + org + authz off this line's parent batch; the
    /// client does NOT pass an IssSettlementBatchId.)</summary>
    public required Guid IssSettlementLineItemId { get; init; }
    public required string Reason { get; init; } = string.Empty;
    public string? Note { get; init; }
    public required Guid ActingUserId { get; init; }
}

public record RaiseSettlementDisputeResult
{
    public required Guid DisputeId { get; init; }
    /// <summary>The parent batch flipped to Disputed — clients already know the batch so they don't refetch.</summary>
    public required Guid IssSettlementBatchId { get; init; }
    public required string BatchStatus { get; init; } = string.Empty;
}

public class RaiseSettlementDisputeCommandValidator : AbstractValidator<RaiseSettlementDisputeCommand>
{
    public RaiseSettlementDisputeCommandValidator()
    {
        RuleFor(x => x.IssSettlementLineItemId).NotEmpty();
        RuleFor(x => x.ActingUserId).NotEmpty();
        // Free-text reason, capped at 50 characters.
        RuleFor(x => x.Reason).NotEmpty().MaximumLength(50);
        RuleFor(x => x.Note).MaximumLength(1000);
    }
}

public class RaiseSettlementDisputeCommandHandler : ICommandHandler<RaiseSettlementDisputeCommand, Result<RaiseSettlementDisputeResult>>
{
    /// <summary>Window after submission during which a settlement dispute can be raised.</summary>
    public const int DisputeWindowDays = 7;

    private readonly IApplicationDbContext _context;
    private readonly IInterchangeAuthorizationService _authz;
    private readonly TimeProvider _clock;
    private readonly ILogger<RaiseSettlementDisputeCommandHandler> _logger;

    public RaiseSettlementDisputeCommandHandler(
        IApplicationDbContext context,
        IInterchangeAuthorizationService authz,
        TimeProvider clock,
        ILogger<RaiseSettlementDisputeCommandHandler> logger)
    {
        _context = context;
        _authz = authz;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<RaiseSettlementDisputeResult>> HandleAsync(RaiseSettlementDisputeCommand command, CancellationToken cancellationToken = default)
    {
        // These repeat the validator's required rules so the handler also rejects an empty line id
        // or a blank Reason when called without validation. Whitespace-only Reason fails here too.
        if (command.IssSettlementLineItemId == Guid.Empty)
            return Result<RaiseSettlementDisputeResult>.Failure("IssSettlementLineItemId is required.");
        if (string.IsNullOrWhiteSpace(command.Reason))
            return Result<RaiseSettlementDisputeResult>.Failure("Reason is required.");

        // 1. Resolve the debtor line (query-filter bypass). The dispute FK points at the line.
        var line = await _context.IssSettlementLineItems.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.Id == command.IssSettlementLineItemId && l.DeletedAt == null, cancellationToken);
        // Soft-deleted lines are excluded explicitly, because the query filters are bypassed.
        if (line is null)
            return Result<RaiseSettlementDisputeResult>.Failure(
                $"Settlement line item {command.IssSettlementLineItemId} not found.");

        // 1b. Resolve the containing batch (query-filter bypass) — used for the status / org / window checks.
        var batch = await _context.IssSettlementBatches.IgnoreQueryFilters()
            .FirstOrDefaultAsync(b => b.Id == line.IssSettlementBatchId && b.DeletedAt == null, cancellationToken);
        // A line whose parent batch is missing or soft-deleted cannot be disputed.
        if (batch is null)
            return Result<RaiseSettlementDisputeResult>.Failure("Parent settlement batch not found.");

        var counterpartyOrgId = batch.CounterpartyOrganizationId;
        // A null or empty counterparty id means there is no other org that could raise the
        // dispute, so the request stops before any status or window check.
        if (counterpartyOrgId is null || counterpartyOrgId == Guid.Empty)
            return Result<RaiseSettlementDisputeResult>.Failure("Batch has no counterparty org; only OE cross-org batches can be disputed.");

        // 2. State guard — only a Submitted batch can be disputed.
        if (batch.BatchStatus != IssBatchStatus.Submitted)
            return Result<RaiseSettlementDisputeResult>.Failure(
                $"Only a Submitted batch can be disputed; batch is {batch.BatchStatus}.");

        var submittedAt = batch.SubmittedAt;
        // The window check needs a submission time. A Submitted batch without one is rejected
        // rather than treated as inside the window.
        if (submittedAt is null)
            return Result<RaiseSettlementDisputeResult>.Failure("Batch has no SubmittedAt timestamp.");

        // 3. Deadline guard — settlement dispute window after SubmittedAt.
        var nowUtc = _clock.GetUtcNow().UtcDateTime;
        // Disputes are allowed only while the time since SubmittedAt is at most the window. With a
        // 7-day window and a submission at 09:00 on day 0, 09:00 on day 7 is still accepted, but
        // one tick later is rejected.
        if (nowUtc - submittedAt.Value > TimeSpan.FromDays(DisputeWindowDays))
            return Result<RaiseSettlementDisputeResult>.Failure(
                $"The {DisputeWindowDays}-day dispute window for this batch has closed.");

        // 4. Authz — off the batch (NOT the line): the dispute is raised by the counterparty org.
        var disputeOrgId = counterpartyOrgId.Value;
        // Rights are checked against the counterparty org taken from the batch. The creditor org
        // (batch.OrganizationId) is only recorded on the dispute as the strike side.
        if (!await _authz.CanManageOrgInterchangeAsync(command.ActingUserId, disputeOrgId, cancellationToken))
            return Result<RaiseSettlementDisputeResult>.Failure("Not authorized to raise disputes for the counterparty organization.");

        // 5. Create the SettlementDispute against the debtor line (the FK), batch Submitted → Disputed.
        var strikeOrgId = batch.OrganizationId;
        var dispute = NorraTia.Domain.Entities.Economy.SettlementDispute.Create(
            issSettlementLineItemId: line.Id,
            issSettlementBatchId: batch.Id,
            raisedByOrganizationId: disputeOrgId,
            batchOwnerOrganizationId: strikeOrgId,
            reason: command.Reason,
            note: command.Note,
            createdBy: command.ActingUserId.ToString());

        _context.SettlementDisputes.Add(dispute);
        // This runs after the Submitted check above, so the batch moves from Submitted to Disputed
        // here.
        batch.Dispute();

        // The dispute row and the batch status change are persisted in one SaveChangesAsync call.
        // If the save throws, neither change is stored and nothing is logged.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation(
            "Raised settlement dispute {DisputeId} on line {LineId} (batch {BatchId} -> Disputed)",
            dispute.Id, line.Id, batch.Id);

        return Result<RaiseSettlementDisputeResult>.Success(new RaiseSettlementDisputeResult
        {
            DisputeId = dispute.Id,
            IssSettlementBatchId = batch.Id,
            BatchStatus = batch.BatchStatus.ToString()
        });
    }
}
