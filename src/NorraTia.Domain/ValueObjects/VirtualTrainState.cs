/*
 * Tracks the mutable state of a train, either simulated or linked to a physical one: its block and
 * position, direction, speeds, consist and schedule progress. Both factories build a stopped train
 * with zero speeds and PositionInBlock 0.5. Speed and direction changes go through three methods
 * that keep TargetSpeed non-negative and tie Direction to speed.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.ValueObjects;

public class VirtualTrainState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? PhysicalTrainId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CurrentBlockId { get; set; } = string.Empty;
    public float PositionInBlock { get; set; }
    public TrainDirection Direction { get; set; } = TrainDirection.Stopped;
    public int CurrentSpeed { get; set; }
    public int TargetSpeed { get; set; }
    public List<Guid> ConsistCarIds { get; set; } = new();
    public Guid? CurrentScheduleId { get; set; }
    public int? CurrentScheduleStepIndex { get; set; }
    public ScheduleStepStatus StepStatus { get; set; }
    public decimal TotalLength { get; set; }
    public decimal BrakingDistance { get; set; }

    public decimal AccelerationRate { get; set; } = 2.0m;
    public decimal DecelerationRate { get; set; } = 3.0m;
    public int MaxSpeedMph { get; set; } = 60;
    public int? DccAddress { get; set; }
    public string? TrainType { get; set; }
    public string? Tags { get; set; }

    /// <summary>
    /// Sets the same starting values as CreateVirtual, but records PhysicalTrainId.
    /// </summary>
    public static VirtualTrainState FromPhysicalTrain(
        Guid trainId,
        string name,
        string currentBlockId,
        int? dccAddress = null)
    {
        return new VirtualTrainState
        {
            PhysicalTrainId = trainId,
            Name = name,
            CurrentBlockId = currentBlockId,
            DccAddress = dccAddress,
            Direction = TrainDirection.Stopped,
            CurrentSpeed = 0,
            TargetSpeed = 0,
            PositionInBlock = 0.5f
        };
    }

    /// <summary>
    /// PhysicalTrainId stays null, which is what distinguishes this from FromPhysicalTrain.
    /// </summary>
    public static VirtualTrainState CreateVirtual(
        string name,
        string currentBlockId,
        int? dccAddress = null)
    {
        return new VirtualTrainState
        {
            PhysicalTrainId = null,
            Name = name,
            CurrentBlockId = currentBlockId,
            DccAddress = dccAddress,
            Direction = TrainDirection.Stopped,
            CurrentSpeed = 0,
            TargetSpeed = 0,
            PositionInBlock = 0.5f
        };
    }

    public void SetTargetSpeed(int targetSpeed)
    {
        // Negative requests clamp to zero, so -5 becomes 0. CurrentSpeed is not changed here.
        TargetSpeed = Math.Max(0, targetSpeed);
        // A stopped train given a positive target starts Forward. A train already in Reverse keeps
        // Reverse, and a zero target does not set Stopped.
        if (TargetSpeed > 0 && Direction == TrainDirection.Stopped)
        {
            Direction = TrainDirection.Forward;
        }
    }

    public void EmergencyStop()
    {
        // Unlike SetTargetSpeed(0), this also zeroes CurrentSpeed and sets Stopped, so Reverse is
        // allowed right after.
        TargetSpeed = 0;
        CurrentSpeed = 0;
        Direction = TrainDirection.Stopped;
    }

    public void Reverse()
    {
        // Only CurrentSpeed is checked, so a train with a positive TargetSpeed but CurrentSpeed 0
        // can still reverse.
        if (CurrentSpeed > 0)
            throw new InvalidOperationException("Cannot reverse while moving. Stop the train first.");
        
        // Stopped, or any other value, becomes Forward, so reversing a stopped train leaves it
        // facing Forward.
        Direction = Direction switch
        {
            TrainDirection.Forward => TrainDirection.Reverse,
            TrainDirection.Reverse => TrainDirection.Forward,
            _ => TrainDirection.Forward
        };
    }
}
