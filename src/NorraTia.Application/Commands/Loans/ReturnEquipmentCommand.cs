/*
 * Records the return of an equipment loan. HandleAsync accepts only loans that are Active or
 * Overdue, stamps the return details, works out whether the return was late and by how many whole
 * days, and sets the status to Damaged or Returned by comparing conditions. It saves and then asks
 * the notification service for a confirmation. Any failure there is swallowed, so a saved return
 * is still reported as a success.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Loans;

public class ReturnEquipmentCommand : ICommand<Result<ReturnEquipmentResult>>
{
    public Guid LoanId { get; set; }
    public Guid ReturnedToId { get; set; } // Staff user who received the item back
    public EquipmentCondition ConditionAtReturn { get; set; }
    public string? ReturnNotes { get; set; }
    public string? ReturnPhotoUrl { get; set; }
}

/// <summary>
/// Failures come back through Result.Failure, so the handler only ever sets Success to true and
/// leaves ErrorMessage null.
/// </summary>
public class ReturnEquipmentResult
{
    public bool Success { get; set; }
    public bool WasOverdue { get; set; }
    public int DaysOverdue { get; set; }
    public bool DamagedOnReturn { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ReturnEquipmentCommandHandler : ICommandHandler<ReturnEquipmentCommand, Result<ReturnEquipmentResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILoanNotificationService _loanNotificationService;

    public ReturnEquipmentCommandHandler(
        IApplicationDbContext context,
        ILoanNotificationService loanNotificationService)
    {
        _context = context;
        _loanNotificationService = loanNotificationService;
    }

    public async Task<Result<ReturnEquipmentResult>> HandleAsync(
        ReturnEquipmentCommand request, 
        CancellationToken cancellationToken)
    {
        // Find the active loan
        var loan = await _context.EquipmentLoans
            .Where(l => l.Id == request.LoanId)
            .FirstOrDefaultAsync(cancellationToken);

        if (loan == null)
        {
            return Result<ReturnEquipmentResult>.Failure(
                "Loan not found or already returned");
        }

        // Overdue loans are still out, so they can be returned just like Active ones.
        if (loan.Status != LoanStatus.Active && loan.Status != LoanStatus.Overdue)
        {
            return Result<ReturnEquipmentResult>.Failure(
                "Equipment has already been returned");
        }

        // Mark as returned
        loan.ReturnDate = DateTime.UtcNow;
        loan.ReturnedToId = request.ReturnedToId;
        loan.ConditionAtReturn = request.ConditionAtReturn;
        loan.ReturnNotes = request.ReturnNotes;
        loan.ReturnPhotoUrl = request.ReturnPhotoUrl;

        // Check if overdue
        var wasOverdue = loan.ReturnDate > loan.DueDate;
        // Days truncates, so a return 1 day 20 hours late gives 1, and one 3 hours late gives
        // WasOverdue true with DaysOverdue 0.
        var daysOverdue = wasOverdue ? (loan.ReturnDate.Value - loan.DueDate).Days : 0;

        // Determine status based on condition
        var damaged = request.ConditionAtReturn > loan.ConditionAtCheckout ||
                     request.ConditionAtReturn == EquipmentCondition.Missing;

        // The earlier damage test treats a higher EquipmentCondition value than at checkout as
        // worse, and always treats Missing as damaged, so its result depends on the enum's order.
        if (damaged)
        {
            loan.Status = LoanStatus.Damaged;
        }
        else
        {
            loan.Status = LoanStatus.Returned;
        }

        // Saving before notifying means a notification failure cannot undo the recorded return.
        await _context.SaveChangesAsync(cancellationToken);

        // Send confirmation notification
        try
        {
            await _loanNotificationService.SendReturnConfirmationAsync(
                request.LoanId,
                cancellationToken);
        }
        catch
        {
            // Don't fail
        }

        // DamagedOnReturn looks only at the reported condition being Damaged or Missing, so it can
        // be false even when the status above was set to Damaged for a smaller drop in condition.
        return Result<ReturnEquipmentResult>.Success(new ReturnEquipmentResult
        {
            Success = true,
            WasOverdue = wasOverdue,
            DaysOverdue = daysOverdue,
            DamagedOnReturn = request.ConditionAtReturn == EquipmentCondition.Damaged || 
                             request.ConditionAtReturn == EquipmentCondition.Missing
        });
    }
}
