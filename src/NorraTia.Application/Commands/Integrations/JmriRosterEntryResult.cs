namespace NorraTia.Application.Commands.Integrations;

/// <summary>
/// Result of importing a single JMRI roster entry.
/// </summary>
public class JmriRosterEntryResult
{
    /// <summary>JMRI roster entry ID.</summary>
    public string RosterId { get; set; } = string.Empty;

    /// <summary>Import status.</summary>
    public JmriEntryStatus Status { get; set; }

    /// <summary>Resulting decoder configuration ID if created.</summary>
    public Guid? DecoderConfigurationId { get; set; }

    /// <summary>Matched rolling stock ID.</summary>
    public Guid? RollingStockId { get; set; }

    /// <summary>Error message if import failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Human-readable summary of the mapping.</summary>
    public string? ImportSummary { get; set; }
}
