namespace NorraTia.Application.Services.RulebookEngine.Sharing;

/// <summary>
/// Exports a system rulebook to a shareable envelope.
/// </summary>
public interface IRulebookExporter
{
    Task<RulebookExportEnvelope> ExportSystemRulebookAsync(Guid systemRulebookId, CancellationToken ct);
    /// <summary>
    /// Serialize produces the JSON text that IRulebookImporter reads back.
    /// </summary>
    string Serialize(RulebookExportEnvelope envelope);
}

/// <summary>
/// Imports or previews a shared rulebook.
/// </summary>
public interface IRulebookImporter
{
    Task<RulebookImportResult> ImportAsync(string json, CancellationToken ct);
    /// <summary>
    /// Lets callers check what an import would do before importing, using the same input.
    /// </summary>
    Task<RulebookImportPreview> PreviewAsync(string json, CancellationToken ct);
}
