using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Stores the estate steward's predicted final disposition preference for their physical wholesale inventory.
/// </summary>
public enum EstateDispositionPreference
{
    /// <summary>
    /// Display names give the labels shown to users. Other is 99, apart from the numbered
    /// preferences.
    /// </summary>
    [Display(Name = "Retain in Family")]
    RetainInFamily = 0,

    [Display(Name = "Sell")]
    Sell = 1,

    [Display(Name = "Donate")]
    Donate = 2,

    [Display(Name = "Bequeath to Organization")]
    BequeathToOrganization = 3,

    [Display(Name = "Consult Trustee")]
    ConsultTrustee = 4,

    [Display(Name = "Other")]
    Other = 99
}
