namespace NorraTia.Application.DTOs.Rules;

/// <summary>
/// Discriminator over <c>advisory_rulebook_metadata.BundleFamily</c>. Determines how
/// <c>MethodologyRuleMergeService</c> treats a bundle's versions when combining them
/// for a target (B2/B3 "any number").
/// </summary>
/// <remarks>
/// - RspRcOrCountry / RspRcOrOverlay: LAYER (diff-merge onto the RSP-RC-OR base).
/// - Heritage: OPT-IN alternate base; never merged.
/// - Other: preserved value for unexpected CSV rows; treated as reference only.
/// </remarks>
public enum RulebookBundleFamily
{
    /// <summary>
    /// Values are explicit; the two RSP-RC-OR families are the layered ones.
    /// </summary>
    RspRcOrCountry = 0,
    RspRcOrOverlay = 1,
    /// <summary>
    /// Heritage is not merged, so the merge service must skip it.
    /// </summary>
    Heritage = 2,
    /// <summary>
    /// Set to 99 so new families can take the gap below it without changing stored values.
    /// </summary>
    Other = 99
}

/// <summary>
/// Import status of a rulebook bundle.
/// </summary>
public enum RulebookBundleStatus
{
    /// <summary>
    /// NotImported is 0, so a default status means not yet imported.
    /// </summary>
    NotImported = 0,
    PendingReview = 1,
    Imported = 2,
    Outdated = 3
}
