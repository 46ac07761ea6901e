/*
 * Describes a loan in full, with checkout, expected return and actual return dates, late fees, and
 * an optional purchase price.
 */
using System;

namespace NorraTia.Application.DTOs.Loans;

public class LoanDetailsDto
{
    public Guid Id { get; set; }
    public Guid EquipmentId { get; set; }
    public required string BorrowerId { get; set; }
    public required string BorrowerName { get; set; }
    public required string Status { get; set; }
    public DateTime CheckoutDate { get; set; }
    public DateTime ExpectedReturnDate { get; set; }
    /// <summary>
    /// ReturnDate is nullable, unlike the other two dates, so an open loan can leave it unset.
    /// </summary>
    public DateTime? ReturnDate { get; set; }
    public string? Notes { get; set; }
    public decimal LateFees { get; set; }
    public decimal? PurchasePrice { get; set; }
}
