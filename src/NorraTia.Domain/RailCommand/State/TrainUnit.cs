namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// One unit (rolling stock) of a train's consist, at its position from the head end.
/// </summary>
public sealed class TrainUnit
{
    /// <summary>The rolling stock's id.</summary>
    public Guid UnitId { get; }
    public bool IsLocomotive { get; }

    /// <summary>Weight in tons; 0 when unknown.</summary>
    public decimal WeightTons { get; }
    public int Position { get; }

    private TrainUnit(Guid unitId, bool isLocomotive, decimal weightTons, int position)
    {
        UnitId = unitId;
        IsLocomotive = isLocomotive;
        WeightTons = weightTons;
        Position = position;
    }

    public static TrainUnit Create(Guid unitId, bool isLocomotive, decimal weightTons, int position) =>
        new(unitId, isLocomotive, weightTons, position);
}
