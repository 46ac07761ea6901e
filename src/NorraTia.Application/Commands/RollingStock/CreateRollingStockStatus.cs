namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Status of creation from CSV.
/// </summary>
public enum CreateRollingStockStatus
{
    /// <summary>
    /// Duplicate is separate from ValidationFailed, so an existing match is not reported as invalid
    /// data.
    /// </summary>
    Created,
    Duplicate,
    ValidationFailed,
    Error
}
