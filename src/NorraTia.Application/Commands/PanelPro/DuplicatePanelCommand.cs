namespace NorraTia.Application.Commands.PanelPro;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;

/// <summary>
/// Command to duplicate an existing panel with its items and layers
/// </summary>
public class DuplicatePanelCommand : ICommand<DuplicatePanelResult>
{
    public Guid PanelId { get; set; }
    /// <summary>
    /// Name for the copy of the panel identified by PanelId.
    /// </summary>
    public string NewName { get; set; } = string.Empty;
}

/// <summary>
/// Result of duplicating a panel
/// </summary>
public class DuplicatePanelResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Id of the new copy when Success is true.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
