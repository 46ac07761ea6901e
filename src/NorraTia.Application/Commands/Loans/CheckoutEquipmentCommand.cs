/*
 * Holds the input for checking out one rolling-stock item to a borrower within an organization,
 * and the result a checkout reports back: the new loan's id, its due date, a success flag and an
 * optional error message.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Loans;

public class CheckoutEquipmentCommand : ICommand<Result<CheckoutEquipmentResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public Guid BorrowerId { get; set; }
    public Guid CheckedOutById { get; set; }
    public int? LoanDurationDays { get; set; }
    public EquipmentCondition ConditionAtCheckout { get; set; }
    public string? CheckoutNotes { get; set; }
    public string? CheckoutPhotoUrl { get; set; }
}

public class CheckoutEquipmentResult
{
    public Guid LoanId { get; set; }
    public DateTime DueDate { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
