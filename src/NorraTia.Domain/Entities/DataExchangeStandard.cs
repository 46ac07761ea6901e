using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public enum DataExchangeStandardTier
{
    /// <summary>
    /// Federally mandated for any system that touches rail controlled movements (49 USC 20157, 33 CFR 117,
    /// 49 CFR 236). The backbone interchange format — Class I, II, III, shortline, signal software all speak this.
    /// </summary>
    Federal = 1,

    /// <summary>
    /// Industry-standard interop layer (TrainList, TrainInfo, EDI 404). Not federally mandated but near-universal.
    /// </summary>
    Industry = 2,

    /// <summary>Optional — NorraTia currently uses this for any owner-defined extension.</summary>
    Custom = 3,
}

/// <summary>
/// Approved is 1 and Adopted is 0, so the default value of an unset status is Adopted.
/// </summary>
public enum DataExchangeStandardStatus
{
    /// <summary>Approved but not yet exercised in code.</summary>
    Approved = 1,

    /// <summary>Currently in production use by tenants.</summary>
    Adopted = 0,

    /// <summary>Superseded; retained for historical interpretation only.</summary>
    Deprecated = 3,
}

/// <summary>
/// Industry data exchange standards that NorraTia conforms to. Surfaced for compliance transparency and as
/// a tenant-visible setting so customers know which interchange formats the platform speaks.
///
/// <para>
/// Codes are lowercased canonicals (e.g. "railsight", "edi-404"). Unique per platform — the standard list lives
/// at the platform level rather than per-tenant since these are external industry conventions, not customer data.
/// </para>
/// </summary>
public class DataExchangeStandard : BaseEntity
{
    /// <summary>Canonical short code, lowercased. e.g. "railsight", "edi-404", "x12-990", "binary-80".</summary>
    public string Code { get; private set; } = string.Empty;

    public DataExchangeStandardTier Tier { get; private set; }
    public DataExchangeStandardStatus Status { get; private set; }

    /// <summary>One-line human description.</summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>Who publishes / governs the standard.</summary>
    public string? GoverningBody { get; private set; }

    /// <summary>Current revision identifier. e.g. "V2.0" (EDI 404 as of 2022).</summary>
    public string? CurrentRevision { get; private set; }

    /// <summary>Optional spec URL for reference.</summary>
    public string? SpecUrl { get; private set; }

    public DateOnly AdoptedAt { get; private set; }
    public DateOnly? DeprecatedAt { get; private set; }

    private DataExchangeStandard() { }

    /// <summary>
    /// Code and description are required and trimmed; optional strings collapse to null when blank.
    /// Code is not lowercased here despite the stated convention.
    /// </summary>
    public static DataExchangeStandard Create(
        string             code,
        DataExchangeStandardTier   tier,
        DataExchangeStandardStatus status,
        string              description,
        DateOnly                     adoptedAt,
        string?              governingBody       = null,
        string?              currentRevision     = null,
        string?              specUrl             = null,
        DateOnly?                     deprecatedAt        = null)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));
        // Deprecation on the adoption day itself is allowed.
        if (deprecatedAt.HasValue && deprecatedAt.Value < adoptedAt)
            throw new ArgumentException("DeprecatedAt must be on or after AdoptedAt", nameof(deprecatedAt));

        // Status and DeprecatedAt are not cross-checked, so a non-deprecated status may carry a
        // DeprecatedAt date.
        return new DataExchangeStandard
        {
            Code             = code.Trim(),
            Tier             = tier,
            Status           = status,
            Description      = description.Trim(),
            GoverningBody    = string.IsNullOrWhiteSpace(governingBody)    ? null : governingBody.Trim(),
            CurrentRevision  = string.IsNullOrWhiteSpace(currentRevision)  ? null : currentRevision.Trim(),
            SpecUrl          = string.IsNullOrWhiteSpace(specUrl)          ? null : specUrl.Trim(),
            AdoptedAt        = adoptedAt,
            DeprecatedAt     = deprecatedAt,
        };
    }

    public void Adopt()
    {
        // Approved moves to Adopted; Deprecated is terminal for this method.
        if (Status == DataExchangeStandardStatus.Adopted) return;
        if (Status == DataExchangeStandardStatus.Deprecated)
            throw new InvalidOperationException("Cannot adopt a deprecated standard.");
        Status = DataExchangeStandardStatus.Adopted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Can be called again to move the date; Adopt will refuse afterwards.
    /// </summary>
    public void Deprecate(DateOnly deprecatedOn)
    {
        if (deprecatedOn < AdoptedAt)
            throw new ArgumentException("Deprecation date must be on or after AdoptedAt", nameof(deprecatedOn));
        Status = DataExchangeStandardStatus.Deprecated;
        DeprecatedAt = deprecatedOn;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Any tier change is accepted, including a move to a lower tier.
    /// </summary>
    public void PromoteTier(DataExchangeStandardTier newTier)
    {
        if (newTier == Tier) return;
        Tier = newTier;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateRevision(string? revision)
    {
        CurrentRevision = string.IsNullOrWhiteSpace(revision) ? null : revision.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
