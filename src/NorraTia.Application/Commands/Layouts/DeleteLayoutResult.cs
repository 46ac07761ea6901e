namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Result returned by the DeleteLayoutCommandHandler.
/// </summary>
public class DeleteLayoutResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only when Success is false.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
