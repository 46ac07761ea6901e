namespace NorraTia.Application.Commands.Integrations;

// ─────────────────────────────────────────────────────────────────────────────
// JMRI Import Commands
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// Import mode for JMRI operations.
/// </summary>
public enum JmriImportMode
{
    /// <summary>Create new records or update existing ones.</summary>
    CreateOrUpdate,
    /// <summary>Only update existing records, skip new ones.</summary>
    UpdateOnly,
    /// <summary>Only create new records, skip existing ones.</summary>
    CreateOnly,
    /// <summary>Preview only, no database changes.</summary>
    Preview
}

/// <summary>
/// Status of a JMRI entry during import.
/// </summary>
public enum JmriEntryStatus
{
    /// <summary>
    /// Preview is the entry status that goes with JmriImportMode.Preview, where nothing is written.
    /// </summary>
    Created,
    Updated,
    Skipped,
    Error,
    Preview
}

/// <summary>
/// Export format for JMRI files.
/// </summary>
public enum JmriExportFormat
{
    /// <summary>Roster.xml with all entries</summary>
    RosterIndex,
    /// <summary>Individual XML files per entry</summary>
    IndividualFiles,
    /// <summary>Combined file with all entries</summary>
    CombinedFile
}
