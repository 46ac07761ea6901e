using System;

namespace NorraTia.App.Services;

/// <summary>
/// A briefcase file on disk. GraceExpiresAtUtc / DaysRemaining are computed
/// from ExportedAtUtc + MaxOfflineDays.
/// </summary>
public sealed record BriefcaseInfo(
    Guid OrganizationId,
    Guid? LayoutId,
    string LayoutName,
    string FilePath,
    DateTimeOffset ExportedAtUtc,
    long SizeBytes,
    int MaxOfflineDays = 30)
{
    public DateTimeOffset GraceExpiresAtUtc => ExportedAtUtc.AddDays(MaxOfflineDays);

    /// <summary>
    /// Any part of a day counts as a whole day, and past expiry it clamps to 0. For example, 2.1
    /// days left gives 3 and -1.5 gives 0.
    /// </summary>
    public int DaysRemaining(DateTimeOffset nowUtc)
        => (int)Math.Max(0, Math.Ceiling((GraceExpiresAtUtc - nowUtc).TotalDays));

    /// <summary>
    /// Inclusive, so at the exact expiry instant this is still true while DaysRemaining returns 0.
    /// </summary>
    public bool IsWithinGrace(DateTimeOffset nowUtc) => nowUtc <= GraceExpiresAtUtc;
}

/// <summary>
/// Success flag + the BriefcaseInfo on success, or a message on failure.
/// </summary>
public sealed record BriefcaseLoadResult(
    bool Success,
    BriefcaseInfo? Briefcase,
    string? Error)
{
    public static BriefcaseLoadResult Ok(BriefcaseInfo briefcase)
        => new(true, briefcase, null);

    public static BriefcaseLoadResult Fail(string error)
        => new(false, null, error);
}
