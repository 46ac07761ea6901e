namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A problem that rejects a row of a bulk-schedule CSV (row 0 is the header).
/// </summary>
public class BulkPostValidationError
{
    public int RowNumber { get; set; }
    public string Field { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A problem in a bulk-schedule CSV row that does not reject it.
/// </summary>
public class BulkPostValidationWarning
{
    public int RowNumber { get; set; }
    public string Field { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
