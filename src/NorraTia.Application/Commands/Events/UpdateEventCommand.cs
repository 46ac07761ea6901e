using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Events;

/// <summary>
/// Command to update a museum/university event
/// </summary>
public class UpdateEventCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// Event ID to update
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// Organization ID (for authorization verification)
    /// </summary>
    public Guid OrganizationId { get; set; }
    
    /// <summary>
    /// Event title
    /// </summary>
    public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Event description
    /// </summary>
    public string? Description { get; set; }
    
    /// <summary>
    /// Event start date
    /// </summary>
    public DateTime StartDate { get; set; }
    
    /// <summary>
    /// Event end date
    /// </summary>
    public DateTime? EndDate { get; set; }
    
    /// <summary>
    /// Event location
    /// </summary>
    public string? Location { get; set; }
    
    /// <summary>
    /// Whether the event should be public (visible on public site)
    /// </summary>
    public bool IsPublic { get; set; }
}
