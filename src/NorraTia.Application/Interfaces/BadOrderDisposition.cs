namespace NorraTia.Application.Interfaces;

/// <summary>
/// B5 — Train-level disposition the runner applies after
/// receiving a <see cref="BadOrderEscalated"/> event for one of the train's
/// coupled cars.
/// </summary>
/// <remarks>
/// Per AI Operator record-review v1.0 §B5 + FRA 49 CFR 232 + AAR Field
/// Manual Rule 62. The runner ENFORCES the decision against train
/// composition (steps 8-12 per spec): BadOrderSetOut removes the car
/// from its train immediately; RunWithRestriction adds a 10 mph speed
/// cap via TrainScheduledTrip.AddRestriction; DeferRepair records the
/// disposition for the AI Maestro audit chain while leaving the train
/// composition unchanged.
/// </remarks>
public enum BadOrderDisposition
{
    /// <summary>
    /// Only BadOrderSetOut and RunWithRestriction change the train; DeferRepair only records.
    /// </summary>
    BadOrderSetOut,
    RunWithRestriction,
    DeferRepair,
    /// <summary>
    /// NoActionNeeded leaves the train and its speed unchanged.
    /// </summary>
    NoActionNeeded,
    /// <summary>
    /// Grades the mechanical officer gives a defect: mandatory (brake or truck, Major or worse),
    /// required (other Major) and recommended (Moderate or Minor) set-outs.
    /// </summary>
    SetOutMandatory,
    SetOutRequired,
    SetOutRecommended
}
