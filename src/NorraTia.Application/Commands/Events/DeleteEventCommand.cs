using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Events;

/// <summary>
/// Command to delete a museum/university event
/// </summary>
public class DeleteEventCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// Event ID to delete
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// Organization ID (for authorization verification)
    /// </summary>
    public Guid OrganizationId { get; set; }
}
