using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PrivateWire;

namespace NorraTia.Application.Commands.PrivateWire;

/// <summary>
/// Command to send a private wire between users
/// </summary>
public class SendPrivateWireCommand : ICommand<SendPrivateWireResult>
{
    /// <summary>
    /// Both user ids must exist in Users or the handler returns a failed result. Content is passed
    /// to PrivateWire.Create unchanged.
    /// </summary>
    public Guid FromUserId { get; set; }
    public Guid ToUserId { get; set; }
    public string Content { get; set; } = string.Empty;
}
