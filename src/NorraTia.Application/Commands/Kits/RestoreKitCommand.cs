/*
 * Command carrying a single kit Id, handled with a bool result.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class RestoreKitCommand : ICommand<bool>
{
    public Guid Id { get; set; }
}
