namespace NorraTia.Application.Integrations;

/// <summary>
/// Counts and errors of one layout file import (see ILayoutImportService).
/// </summary>
public class ImportResult
{
    public string Source { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool Success { get; set; }
    public int LocomotivesImported { get; set; }
    public int WagonsImported { get; set; }
    public int TrainsImported { get; set; }
    public int BlocksImported { get; set; }
    public int StationsImported { get; set; }
    public int Updated { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Options of a layout export; the iTrain export takes every item of the organisation.
/// </summary>
public class ExportOptions
{
}
