namespace NorraTia.Application.Interfaces;

/// <summary>
/// Direction of travel reported by a train identification reader.
/// </summary>
public enum TrainIdDirection
{
    /// <summary>
    /// Unknown is the default (0), used when a reader does not report direction.
    /// </summary>
    Unknown,
    Forward,
    Reverse,
}

/// <summary>
/// Position of a train identification reader within a block.
/// </summary>
public enum TrainIdReaderPosition
{
    Entry,
    Center,
    Exit,
}

/// <summary>
/// Technology used to identify trains.
/// </summary>
public enum TrainIdTechnology
{
    /// <summary>
    /// Custom is the only member for technologies not listed; it is last, so new members go before
    /// it.
    /// </summary>
    RailCom,
    Rfid,
    Lissy,
    Barcode,
    TransponderCoil,
    Manual,
    Custom,
}

/// <summary>
/// Kind of train identification event.
/// </summary>
public enum TrainIdentificationEventType
{
    /// <summary>
    /// ReaderError reports a reader fault, not a train.
    /// </summary>
    TrainIdentified,
    NewTrainDetected,
    TrainLeftBlock,
    ReaderError,
}
