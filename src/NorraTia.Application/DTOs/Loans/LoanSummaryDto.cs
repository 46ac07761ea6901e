/*
 * Carries a short view of a loan for listing, with equipment, borrower, status and dates; its
 * three strings are declared required.
 */
using System;

namespace NorraTia.Application.DTOs.Loans;

public class LoanSummaryDto
{
    public Guid Id { get; set; }
    public Guid EquipmentId { get; set; }
    public required string EquipmentName { get; set; }
    public required string BorrowerName { get; set; }
    public required string Status { get; set; }
    public DateTime CheckoutDate { get; set; }
    public DateTime ExpectedReturnDate { get; set; }
}
