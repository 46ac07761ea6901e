/*
 * Carries the input for creating a loan; borrower id, borrower name and status are required
 * members that an object initializer must set.
 */
using System;

namespace NorraTia.Application.DTOs.Loans;

public class CreateLoanDto
{
    public Guid EquipmentId { get; set; }
    public required string BorrowerId { get; set; }
    public required string BorrowerName { get; set; }
    public required string Status { get; set; }
    public DateTime LoanDate { get; set; }
    public DateTime? ExpectedReturnDate { get; set; }
    public string? Notes { get; set; }
}
