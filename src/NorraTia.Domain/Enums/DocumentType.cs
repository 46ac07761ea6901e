using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Categorizes documents within the financial ledger, physical provenance,
/// and maintenance histories attached to rolling stock assets.
/// </summary>
public enum DocumentType
{
    /// <summary>
    /// Financial receipt showing purchase details or retail transaction summaries.
    /// </summary>
    [Display(Name = "Receipt")]
    Receipt = 0,

    /// <summary>
    /// Formal wholesale or retail invoice detailing pricing schedules.
    /// </summary>
    [Display(Name = "Invoice")]
    Invoice = 1,

    /// <summary>
    /// Certificate of authenticity or manufacturer limited-production certificate.
    /// </summary>
    [Display(Name = "Certificate")]
    Certificate = 2,

    /// <summary>
    /// Third-party professional appraiser evaluation or historical valuation record.
    /// </summary>
    [Display(Name = "Appraisal")]
    Appraisal = 3,

    /// <summary>
    /// Original or digital manufacturer operating manual, instruction booklet, or spec sheets.
    /// </summary>
    [Display(Name = "Manual")]
    Manual = 4,

    /// <summary>
    /// Manufacturer warranty card or warranty registration documentation.
    /// </summary>
    [Display(Name = "Warranty Card")]
    WarrantyCard = 5,

    /// <summary>
    /// Insurance policies or coverage documentation.
    /// </summary>
    [Display(Name = "Insurance Document")]
    InsuranceDocument = 6,

    /// <summary>
    /// Historical provenance documentation detailing previous ownership and chain-of-custody.
    /// </summary>
    [Display(Name = "Provenance Record")]
    ProvenanceRecord = 7,

    /// <summary>
    /// Repair invoices, service logs, or preventive maintenance checklists.
    /// </summary>
    [Display(Name = "Maintenance Attachment")]
    Maintenance = 8,

    /// <summary>
    /// Scans or documentation of historical railroad photographs.
    /// </summary>
    [Display(Name = "Photo Reference")]
    PhotoReference = 9,

    /// <summary>
    /// Miscellaneous supporting documentation that does not fit standard categories.
    /// </summary>
    [Display(Name = "Other")]
    Other = 99
}
