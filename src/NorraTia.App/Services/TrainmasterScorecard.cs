using System;

namespace NorraTia.App.Services;

/// <summary>
/// Horizon-bounded KPI rollup for one layout: open incident counts, HOS
/// violations and warnings, open equipment failures, and resolutions
/// within the window.
/// </summary>
public sealed record TrainmasterScorecard(
    Guid LayoutId,
    int OpenIncidents,
    int CriticalOpenIncidents,
    int HosHardViolations,
    int HosSoftWarnings,
    int OpenEquipmentFailures,
    int ResolvedInWindow,
    double? AverageResolutionMinutes,
    string SafetyRateBand);
