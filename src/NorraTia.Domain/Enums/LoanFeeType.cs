namespace NorraTia.Domain.Enums;

/// <summary>
/// Classification of a monetary invoice line item generated during a loan.
/// </summary>
public enum LoanFeeType
{
    /// <summary>Standard administrative rental / curatorial fee.</summary>
    LoanFee = 1,

    /// <summary>Overdue penalty invoice.</summary>
    LateFee = 2,

    /// <summary>Damage remediation or repair invoice.</summary>
    DamageFee = 3,

    /// <summary>Full replacement cost of a lost asset.</summary>
    LostItemFee = 4,

    /// <summary>Mid-term renewal extension fee.</summary>
    RenewalFee = 5
}
