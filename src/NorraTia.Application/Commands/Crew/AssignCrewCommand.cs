using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Crew;

/// <summary>
/// Command to assign a crew member to a train with DCC address for per-train throttle
/// </summary>
public class AssignCrewCommand : ICommand<Result<CrewAssignmentDto>>
{
    /// <summary>
    /// Crew member ID
    /// </summary>
    public Guid CrewMemberId { get; set; }
    
    /// <summary>
    /// Train (rolling stock) ID
    /// </summary>
    public Guid TrainId { get; set; }
    
    /// <summary>
    /// DCC address to assign (1-9999)
    /// </summary>
    public int DccAddress { get; set; }
    
    /// <summary>
    /// Transport connection ID (optional)
    /// </summary>
    public Guid? ConnectionId { get; set; }
    
    /// <summary>
    /// Crew role for this assignment
    /// </summary>
    public CrewRole Role { get; set; }
    
    /// <summary>
    /// Optional location where crew change occurs
    /// </summary>
    public Guid? CrewChangePointId { get; set; }
}
