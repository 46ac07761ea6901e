/*
 * Declares borrowing checks for a user in an organization, each returned as Result: whether they
 * may borrow, how many slots remain, and whether a loan may be renewed.
 */
using NorraTia.Application.Common;

namespace NorraTia.Application.Services;

public interface ILoanValidationService
{
    Task<Result<bool>> CanBorrowAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// This method and GetAvailableLoanSlotsAsync take the user id as a string, while their
    /// counterparts take a Guid.
    /// </summary>
    Task<Result<bool>> CanBorrowItemAsync(string userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<int>> GetRemainingBorrowingSlotsAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<int>> GetAvailableLoanSlotsAsync(string userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<bool>> CanRenewLoanAsync(Guid loanId, CancellationToken cancellationToken = default);
}
