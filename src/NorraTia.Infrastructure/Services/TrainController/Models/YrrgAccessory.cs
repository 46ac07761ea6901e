namespace NorraTia.Infrastructure.Services.TrainController.Models;

/// <summary>
/// One accessory cell read from the <c>.yrrg</c> Connection table by the connection reader:
/// a turnout, a toggle or a feedback contact, with its panel cell and address.
/// </summary>
public class YrrgAccessory
{
    public YrrgAccessoryKind Kind { get; init; }
    /// <summary>Turnouts only; null for toggles and contacts.</summary>
    public TurnoutHand? Hand { get; init; }
    public bool HasCell { get; init; }
    public string? Panel { get; init; }
    /// <summary>-1 when the accessory has no cell.</summary>
    public int Col { get; init; }
    public int Row { get; init; }
    public int Address { get; init; }
    /// <summary>Feedback channel for General-Input contacts; null otherwise.</summary>
    public int? Input { get; init; }
    public int SystemIndex { get; init; }
    public uint Flags { get; init; }
    public bool IsWithoutConnection { get; init; }
    public FeedbackAddressMode? FeedbackMode { get; init; }
    public string? Name { get; init; }
    public uint Uid { get; init; }
    public int? SwitchTimeMs { get; init; }
    public byte? DirectionMask { get; init; }
}

public enum YrrgAccessoryKind
{
    Turnout,
    Toggle,
    Contact
}

public enum TurnoutHand
{
    Left,
    Right
}

/// <summary>How a feedback contact's 4-byte value encodes its address.</summary>
public enum FeedbackAddressMode
{
    GeneralInput,
    PlainNumber
}
