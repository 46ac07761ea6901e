namespace NorraTia.Application.Interfaces;

/// <summary>
/// Kinds of conflict between auto-trains.
/// </summary>
public enum AutoTrainConflictType
{
    /// <summary>
    /// No explicit values, so position sets each stored integer.
    /// </summary>
    Meet,
    Pass,
    RouteConflict
}
