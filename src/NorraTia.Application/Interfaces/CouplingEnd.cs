namespace NorraTia.Application.Interfaces;

/// <summary>
/// Determines which coupler pair was used.
/// Inferred from DirectionRelation post-coupling, not stored at BuildAndProcess time.
///
/// Coupling logic: Coupler on the side facing the train head activates.
/// Example: A car after the locomotive gets its Rear coupler engaged.
/// </summary>
public enum CouplingEnd
{
    /// <summary>
    /// Derived after coupling, not stored; the default Front has no meaning until it is set.
    /// </summary>
    Front,
    Rear
}
