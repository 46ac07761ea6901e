namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Result returned by the UpdateLayoutCommandHandler.
/// </summary>
public class UpdateLayoutResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Echoes the updated layout's id on success. It stays Guid.Empty on failure.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
