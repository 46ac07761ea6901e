using NorraTia.Application.Common;

namespace NorraTia.Application.Services.JmriImport;

/// <summary>
/// Imports and validates JMRI XML panel files.
/// </summary>
public interface IJmriImportService
{
    /// <summary>
    /// Reads a JMRI panel XML file and imports its components into a layout.
    /// </summary>
    /// <param name="layoutId">Target layout to import into.</param>
    /// <param name="xmlContent">The raw XML content of the panel file.</param>
    /// <param name="options">Import options controlling overwrite and merge behavior.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result with import summary.</returns>
    Task<Result<JmriImportResult>> ImportPanelFileAsync(
        Guid layoutId,
        string xmlContent,
        JmriImportOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a JMRI panel XML file without importing it.
    /// </summary>
    /// <param name="xmlContent">The raw XML content of the panel file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Validation result with any issues found.</returns>
    Task<Result<JmriValidationResult>> ValidatePanelFileAsync(
        string xmlContent,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports a layout as a JMRI compatible XML panel file.
    /// </summary>
    /// <param name="layoutId">Source layout to export.</param>
    /// <param name="options">Export options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result with XML content string.</returns>
    Task<Result<string>> ExportToPanelFileAsync(
        Guid layoutId,
        JmriExportOptions options,
        CancellationToken cancellationToken = default);
}
