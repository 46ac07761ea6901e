namespace NorraTia.RailCommand.Abstractions;

/// <summary>
/// Where a car stands in its yard lifecycle, as carried on a yard workspace car. The callers name
/// no state yet, so none is listed.
/// </summary>
public enum YardLifecycleState
{
}
