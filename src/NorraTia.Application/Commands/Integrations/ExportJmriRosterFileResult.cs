/*
 * Carries what a JMRI roster export produced: counts, the chosen format, the XML or per-entry
 * files, and one result per rolling stock item with its skip reason. The lists, the dictionary and
 * the file name start non-null, so handlers can add to them without null checks.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Integrations;

// ExportJmriRosterFileCommand stands in ExportJmriRosterFileCommandHandler.cs (with its handler); its
// DecoderConfigurationIds and RollingStockIds lists default to empty rather than null.

public class ExportJmriRosterFileResult
{
    public bool Success { get; set; }
    public int ExportedCount { get; set; }
    public int SkippedCount { get; set; }
    public JmriExportFormat Format { get; set; }
    public string? XmlContent { get; set; }
    public Dictionary<string, string> IndividualFiles { get; set; } = new();
    public string SuggestedFileName { get; set; } = "roster.xml";
    public List<JmriExportEntryResult> EntryResults { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public class JmriExportEntryResult
{
    public Guid RollingStockId { get; set; }
    /// <summary>
    /// Nullable, so an entry can be reported without a decoder configuration.
    /// </summary>
    public Guid? DecoderConfigurationId { get; set; }
    public string RosterId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Exported { get; set; }
    public string? SkipReason { get; set; }
    public string? FileName { get; set; }
}
