using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for processing payment transactions
/// </summary>
public interface IPaymentService
{
    /// <summary>
    /// Processes a payment for purchased items
    /// </summary>
    Task<Result<string>> ProcessPurchaseAsync(
        string userId,
        decimal amount,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a late fee payment
    /// </summary>
    Task<Result<string>> ProcessLateFeeAsync(
        string userId,
        decimal amount,
        Guid loanId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a loan fee payment
    /// </summary>
    Task<Result<string>> ProcessLoanFeeAsync(
        string userId,
        decimal amount,
        Guid loanId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets outstanding balance for a user
    /// </summary>
    Task<Result<decimal>> GetOutstandingBalanceAsync(
        string userId,
        CancellationToken cancellationToken = default);
}
