using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Integrations;

/// <summary>
/// Command to import JMRI roster/locomotive config XML file and update decoder configurations.
/// </summary>
public class ImportJmriRosterFileCommand : ICommand<Result<ImportJmriRosterFileResult>>
{
    /// <summary>
    /// Organization ID for the import.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// User ID requesting the import.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Raw XML content of the JMRI file.
    /// </summary>
    public string XmlContent { get; set; } = string.Empty;

    /// <summary>
    /// Name of the uploaded file (for audit/reporting).
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Import mode - determines how to handle matching.
    /// </summary>
    public JmriImportMode ImportMode { get; set; }

    /// <summary>
    /// If true, match entries by DCC address.
    /// </summary>
    public bool MatchByDccAddress { get; set; }

    /// <summary>
    /// If true, match entries by road number.
    /// </summary>
    public bool MatchByRoadNumber { get; set; } = true;
}

/// <summary>
/// Result of the JMRI roster import operation.
/// </summary>
public class ImportJmriRosterFileResult
{
    /// <summary>
    /// Whether the import completed successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Total number of locomotives found in the file.
    /// </summary>
    public int TotalEntries { get; set; }

    /// <summary>
    /// Number of entries imported.
    /// </summary>
    public int ImportedCount { get; set; }

    /// <summary>
    /// Number of decoder configurations that were updated.
    /// </summary>
    public int UpdatedCount { get; set; }

    /// <summary>
    /// Number of entries that were skipped.
    /// </summary>
    public int SkippedCount { get; set; }

    /// <summary>
    /// Number of entries that had errors.
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Detailed results for each entry.
    /// </summary>
    public List<JmriRosterEntryResult> EntryResults { get; set; } = new();

    /// <summary>
    /// General errors that prevented import.
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Created decoder configuration IDs.
    /// </summary>
    public List<Guid> CreatedConfigurationIds { get; set; } = new();

    /// <summary>
    /// Updated decoder configuration IDs.
    /// </summary>
    public List<Guid> UpdatedConfigurationIds { get; set; } = new();
}
