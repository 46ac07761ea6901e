using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Telegram;

/// <summary>
/// Command to complete Telegram account linking when a user visits the app with a linking code.
/// </summary>
public class UseLinkCodeCommand : ICommand<Result<UseLinkCodeResult>>
{
    public string Code { get; set; } = string.Empty;
    public Guid UserId { get; set; }
}
