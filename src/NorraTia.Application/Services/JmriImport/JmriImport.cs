namespace NorraTia.Application.Services.JmriImport;

/// <summary>
/// Options for JMRI panel import
/// </summary>
public class JmriImportOptions
{
    /// <summary>
    /// Whether to import turnouts (default: true)
    /// </summary>
    public bool ImportTurnouts { get; set; } = true;

    /// <summary>
    /// Whether to import sensors (default: true)
    /// </summary>
    public bool ImportSensors { get; set; } = true;

    /// <summary>
    /// Whether to import blocks (default: true)
    /// </summary>
    public bool ImportBlocks { get; set; } = true;

    /// <summary>
    /// Whether to import signal heads (default: true)
    /// </summary>
    public bool ImportSignalHeads { get; set; } = true;

    /// <summary>
    /// Whether to import signal masts (default: true)
    /// </summary>
    public bool ImportSignalMasts { get; set; } = true;

    /// <summary>
    /// Whether to import lights (default: true)
    /// </summary>
    public bool ImportLights { get; set; } = true;

    /// <summary>
    /// Whether to import reporters (default: true)
    /// </summary>
    public bool ImportReporters { get; set; } = true;

    /// <summary>
    /// Whether to import memories (default: true)
    /// </summary>
    public bool ImportMemories { get; set; } = true;

    /// <summary>
    /// Whether to import routes (default: true)
    /// </summary>
    public bool ImportRoutes { get; set; } = true;

    /// <summary>
    /// Whether to import sections (default: true)
    /// </summary>
    public bool ImportSections { get; set; } = true;

    /// <summary>
    /// Whether to import transits (default: true)
    /// </summary>
    public bool ImportTransits { get; set; } = true;

    /// <summary>
    /// Whether to preserve existing entities (don't overwrite)
    /// </summary>
    public bool PreserveExistingEntities { get; set; } = true;

    /// <summary>
    /// Whether to update existing entities by system name
    /// </summary>
    public bool UpdateExistingBySystemName { get; set; } = true;

    /// <summary>
    /// Optional prefix to add to all system names (for multi-panel imports)
    /// </summary>
    public string? SystemNamePrefix { get; set; }
}

/// <summary>
/// Options for JMRI panel export
/// </summary>
public class JmriExportOptions
{
    /// <summary>
    /// Target JMRI version for export compatibility
    /// </summary>
    public string JmriVersion { get; set; } = "5.8";

    /// <summary>
    /// Whether to export turnouts (default: true)
    /// </summary>
    public bool ExportTurnouts { get; set; } = true;

    /// <summary>
    /// Whether to export sensors (default: true)
    /// </summary>
    public bool ExportSensors { get; set; } = true;

    /// <summary>
    /// Whether to export blocks (default: true)
    /// </summary>
    public bool ExportBlocks { get; set; } = true;

    /// <summary>
    /// Whether to export signal heads (default: true)
    /// </summary>
    public bool ExportSignalHeads { get; set; } = true;

    /// <summary>
    /// Whether to export signal masts (default: true)
    /// </summary>
    public bool ExportSignalMasts { get; set; } = true;

    /// <summary>
    /// Whether to export lights (default: true)
    /// </summary>
    public bool ExportLights { get; set; } = true;

    /// <summary>
    /// Whether to export reporters (default: true)
    /// </summary>
    public bool ExportReporters { get; set; } = true;

    /// <summary>
    /// Whether to export memories (default: true)
    /// </summary>
    public bool ExportMemories { get; set; } = true;

    /// <summary>
    /// Whether to export routes (default: true)
    /// </summary>
    public bool ExportRoutes { get; set; } = true;
}

/// <summary>
/// Result of a JMRI import operation
/// </summary>
public class JmriImportResult
{
    /// <summary>
    /// Number of turnouts imported
    /// </summary>
    public int TurnoutsImported { get; set; }

    /// <summary>
    /// Number of sensors imported
    /// </summary>
    public int SensorsImported { get; set; }

    /// <summary>
    /// Number of blocks imported
    /// </summary>
    public int BlocksImported { get; set; }

    /// <summary>
    /// Number of signal heads imported
    /// </summary>
    public int SignalHeadsImported { get; set; }

    /// <summary>
    /// Number of signal masts imported
    /// </summary>
    public int SignalMastsImported { get; set; }

    /// <summary>
    /// Number of lights imported
    /// </summary>
    public int LightsImported { get; set; }

    /// <summary>
    /// Number of reporters imported
    /// </summary>
    public int ReportersImported { get; set; }

    /// <summary>
    /// Number of memories imported
    /// </summary>
    public int MemoriesImported { get; set; }

    /// <summary>
    /// Number of routes imported
    /// </summary>
    public int RoutesImported { get; set; }

    /// <summary>
    /// Number of sections imported
    /// </summary>
    public int SectionsImported { get; set; }

    /// <summary>
    /// Number of transits imported
    /// </summary>
    public int TransitsImported { get; set; }

    /// <summary>
    /// Number of entities updated (existing)
    /// </summary>
    public int EntitiesUpdated { get; set; }

    /// <summary>
    /// Number of entities skipped (preserved)
    /// </summary>
    public int EntitiesSkipped { get; set; }

    /// <summary>
    /// Total entities imported
    /// </summary>
    public int TotalImported => TurnoutsImported + SensorsImported + BlocksImported +
        SignalHeadsImported + SignalMastsImported + LightsImported +
        ReportersImported + MemoriesImported + RoutesImported + SectionsImported + TransitsImported;

    /// <summary>
    /// Import warnings
    /// </summary>
    public List<JmriImportWarning> Warnings { get; set; } = new();

    /// <summary>
    /// Import errors
    /// </summary>
    public List<JmriImportError> Errors { get; set; } = new();

    /// <summary>
    /// Time taken to import
    /// </summary>
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// JMRI panel validation result
/// </summary>
public class JmriValidationResult
{
    /// <summary>
    /// Whether the panel can be imported; the reasons it cannot are listed in ValidationErrors.
    /// </summary>
    public bool IsValid { get; set; }
    /// <summary>
    /// Read from the panel file as text and never parsed, so it is null when the file does not
    /// state a version.
    /// </summary>
    public string? JmriVersion { get; set; }
    public string? PanelName { get; set; }

    /// <summary>
    /// These counts come from validating the file, before any import; they are not counts of
    /// imported entities.
    /// </summary>
    public int TurnoutCount { get; set; }
    public int SensorCount { get; set; }
    public int BlockCount { get; set; }
    public int SignalHeadCount { get; set; }
    public int SignalMastCount { get; set; }
    public int LightCount { get; set; }
    public int ReporterCount { get; set; }
    public int MemoryCount { get; set; }
    public int RouteCount { get; set; }
    public int SectionCount { get; set; }
    public int TransitCount { get; set; }

    public List<string> ValidationErrors { get; set; } = new();
    /// <summary>
    /// Names of element types found in the file, split into those this importer reads and those it
    /// ignores.
    /// </summary>
    public List<string> SupportedElements { get; set; } = new();
    public List<string> UnsupportedElements { get; set; } = new();
}

/// <summary>
/// JMRI import warning
/// </summary>
public class JmriImportWarning
{
    /// <summary>
    /// Identifies which element caused the warning; it stays empty when the warning does not
    /// concern a single element.
    /// </summary>
    public string ElementType { get; set; } = string.Empty;
    /// <summary>
    /// The system name as read from the file, before any SystemNamePrefix is applied.
    /// </summary>
    public string SystemName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// JMRI import error
/// </summary>
public class JmriImportError
{
    /// <summary>
    /// Records a failure for one element, so the import can carry on and report it rather than
    /// abort.
    /// </summary>
    public string ElementType { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Null when the error did not come from an exception.
    /// </summary>
    public string? StackTrace { get; set; }
}
