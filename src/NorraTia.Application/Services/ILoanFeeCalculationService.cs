/*
 * Declares loan fee operations that return Result: computing fee details for a loan, recording a
 * typed fee with an amount and description, totalling a user's outstanding fees, and marking a
 * loan's fees paid against a transaction id.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public interface ILoanFeeCalculationService
{
    Task<Result<LoanFeeDetails>> CalculateFeesAsync(Guid loanId, CancellationToken cancellationToken = default);

    Task<Result<Guid>> ApplyFeesAsync(Guid loanId, LoanFeeType feeType, decimal amount, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// The user id is a string here, while loan ids are Guids.
    /// </summary>
    Task<Result<decimal>> GetOutstandingFeesAsync(string userId, Guid? organizationId = null, CancellationToken cancellationToken = default);

    Task<Result<bool>> MarkFeesPaidAsync(Guid loanId, string transactionId, CancellationToken cancellationToken = default);
}
