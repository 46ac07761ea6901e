using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Events;

/// <summary>
/// Command to create a new museum/university event
/// </summary>
public class CreateEventCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// Organization ID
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
    public bool IsPublic { get; set; } = true;
}
