using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Evaluates NTRAK-style operational rules for a layout's schedule execution: conflict
/// resolution priority, dwell-time calculations, departure ordering. Ported from NTRAK's
/// 76 rule definitions (SimulationTime.cpp, SimulationTab.cpp, Valid/Pass route file checks)
/// distilled to the ~8 rules that actually drive train movement. See NTRAK-ENGINE-EXTRACTION-PLAN.md.
/// </summary>
public interface IScheduleRulesEngine
{
    /// <summary>
    /// Every operation is scoped by layoutId except GetDefaultRules.
    /// </summary>
    ScheduleRuleResult EvaluateRules(Guid layoutId, ScheduleRuleContext context);

    void RegisterRule(Guid layoutId, ScheduleRule rule);

    void UnregisterRule(Guid layoutId, Guid ruleId);

    IReadOnlyList<ScheduleRule> GetRules(Guid layoutId, ScheduleRuleCategory? category = null);

    void SetRuleEnabled(Guid layoutId, Guid ruleId, bool enabled);

    ConflictResolution ResolveConflict(Guid layoutId, TrainConflict conflict);

    TimeSpan CalculateDwellTime(Guid layoutId, DwellTimeContext context);

    /// <summary>
    /// The order of the returned ids is the departure order.
    /// </summary>
    IReadOnlyList<Guid> DetermineDepartureOrder(Guid layoutId, IEnumerable<DepartureCandidate> candidates);

    AdmissionDecision CheckAdmission(Guid layoutId, AdmissionRequest request);

    /// <summary>
    /// Takes no layoutId, so the default set is the same for every layout.
    /// </summary>
    IReadOnlyList<ScheduleRule> GetDefaultRules();

    /// <summary>
    /// ImportRules and ClearRules act on a layout's whole rule set at once, unlike RegisterRule and
    /// UnregisterRule, which act on single rules.
    /// </summary>
    void ImportRules(Guid layoutId, IEnumerable<ScheduleRule> rules);

    void ClearRules(Guid layoutId);
}
