namespace NorraTia.Application.DTOs;

/// <summary>
/// Export format options for data exports
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Csv/CSV, Json/JSON and Pdf/PDF are aliases with equal values, so ToString and parsing cannot
    /// tell them apart.
    /// </summary>
    Pdf = 1,
    Csv = 2,
    /// <summary>
    /// Alias of Csv; comparing against either name matches the same value.
    /// </summary>
    CSV = 2,
    Excel = 3,
    Text = 4,
    Json = 5,
    JSON = 5,
    Xml = 6,
    Html = 7,
    Markdown = 8,
    /// <summary>
    /// Alias of Pdf, listed last; sharing value 1 keeps stored data compatible.
    /// </summary>
    PDF = 1,
}
