using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Museums;

/// <summary>
/// Command to add a museum to user's favorites
/// </summary>
public class AddMuseumFavoriteCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// Both IDs identify the favourite pair; this command carries no other data.
    /// </summary>
    public Guid UserId { get; set; }
    public Guid MuseumId { get; set; }
}
