namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Duplicate handling strategies when importing CSV data.
/// </summary>
public enum DuplicateHandling
{
    /// <summary>Skip duplicate rows entirely.</summary>
    Skip,
    /// <summary>Update the existing record with CSV data.</summary>
    Update,
    /// <summary>Create a new record even if one exists (differentiated by suffix).</summary>
    CreateNew,
    /// <summary>Stop processing on first duplicate encountered.</summary>
    Error
}

/// <summary>
/// Severity level for CSV validation messages.
/// </summary>
public enum CsvValidationSeverity
{
    /// <summary>Informational warning, doesn't block import.</summary>
    Warning,
    /// <summary>Error that may or may not block import depending on settings.</summary>
    Error,
    /// <summary>Critical error that always blocks import.</summary>
    Critical
}

/// <summary>
/// Status of a CSV row during import processing.
/// </summary>
public enum CsvItemStatus
{
    /// <summary>Item is valid and ready for import.</summary>
    Valid,
    /// <summary>Item has warnings but can be imported.</summary>
    HasWarnings,
    /// <summary>Item has errors that must be fixed.</summary>
    HasErrors,
    /// <summary>Item is a duplicate of an existing record.</summary>
    Duplicate,
    /// <summary>Item has been skipped by user or duplicate handling.</summary>
    Skipped,
    /// <summary>Item has been successfully created.</summary>
    Created,
    /// <summary>Item has been successfully updated.</summary>
    Updated
}
