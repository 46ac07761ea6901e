using System;
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Configuration for display elements (text, images, etc.).</summary>
public class DisplayConfig
{
    /// <summary>
    /// Defaults to "Text", so a blob without this key deserializes as a text display.
    /// </summary>
    public string DisplayType { get; set; } = "Text"; // Text, Image, etc.
    public string Content { get; set; } = string.Empty;
    public List<string> VariableBindings { get; set; } = new();
    public bool Visible { get; set; } = true;
    public string? FontFamily { get; set; }
    public int? FontSize { get; set; }
    public List<ElementOperation> OperationsOnActivate { get; set; } = new();
    public ConditionTree? ConditionTree { get; set; } // ComfortZone conditions for visibility
}

/// <summary>Configuration for feedback sensors (detection logic).</summary>
public class FeedbackSensorConfig
{
    public int FeedbackAddress { get; set; }
    public int DigitalSystemId { get; set; }
    /// <summary>
    /// A free string with "Automatic" as its default; MemoryPeriodMs goes with the timed modes.
    /// </summary>
    public string MemoryMode { get; set; } = "Automatic"; // Automatic, Manual, MemoryPath, Always, Timer
    public int MemoryPeriodMs { get; set; }
    public Guid? ReferenceIndicatorId { get; set; } // Indicator/action that pairs with this sensor for memory reset
    /// <summary>
    /// When set, each reset flips the state instead of firing once.
    /// </summary>
    public bool ToggleFlag { get; set; } // Treat each reset as a toggle rather than one-shot
    public int NormalState { get; set; }
    public bool ForcedResetFlag { get; set; }
    public List<ElementOperation> OperationsOnActivate { get; set; } = new();
    public List<ElementOperation> OperationsOnDeactivate { get; set; } = new();
    public ConditionTree? ConditionTree { get; set; } // ComfortZone conditions for evaluation
    public List<Guid> HighlightedTrackElements { get; set; } = new(); // Track elements to highlight while active
}
