namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>
/// Edge-decoration parameters for a track edge: the signals and feedback
/// sensors placed along it.
/// </summary>
public class EdgeDecorations
{
    public System.Collections.Generic.List<EdgeSignalConfig> Signals { get; set; } = new();

    public System.Collections.Generic.List<EdgeSensorConfig> Sensors { get; set; } = new();
}

/// <summary>A signal marker on an edge.</summary>
public class EdgeSignalConfig
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Absolute DCC accessory address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Offset of the marker along the edge.</summary>
    public double EdgeOffset { get; set; }

    /// <summary>Aspect count (basic = 2).</summary>
    public int AspectCount { get; set; } = 2;

    /// <summary>
    /// AspectCount and SignalType are kept apart; nothing here checks that they match.
    /// </summary>
    public string SignalType { get; set; } = "Two"; // Basic | Two | Three | Four | Distant

    /// <summary>Forward | Backward.</summary>
    public string Direction { get; set; } = "Forward";

    /// <summary>Keyed aspects ("Green", "Red", "Yellow", ...): a null value means
    /// unmapped — the symbol draws but drives no hardware.</summary>
    public System.Collections.Generic.Dictionary<string, int?> AspectAddresses { get; set; } = new();
}

/// <summary>A feedback sensor on an edge.</summary>
public class EdgeSensorConfig
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Absolute feedback address.</summary>
    public int? FeedbackAddress { get; set; }

    /// <summary>Offset of the marker along the edge.</summary>
    public double EdgeOffset { get; set; }

    /// <summary>How the sensor resets after it was triggered.</summary>
    public string ResetMode { get; set; } = "Auto";

    /// <summary>Reset period in ms; null = default.</summary>
    public int? ResetPeriodMs { get; set; }

    /// <summary>Debounce in ms; null = not set.</summary>
    public int? DebounceMs { get; set; }
}
