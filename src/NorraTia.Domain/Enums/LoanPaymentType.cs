namespace NorraTia.Domain.Enums;

/// <summary>
/// Financial penalty and charge classifications for museum exhibition loans.
/// </summary>
public enum LoanPaymentType
{
    /// <summary>
    /// LateFee is 0, the default, and Other stays at 99.
    /// </summary>
    LateFee = 0,
    DamageFee = 1,
    ReplacementCost = 2,
    AdministrativeFee = 3,
    RentalFee = 4,
    Deposit = 5,
    Other = 99
}
