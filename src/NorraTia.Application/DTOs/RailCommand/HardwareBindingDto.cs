/*
 * Ties a protocol address on one hardware connection, by its id, to a target element whose kind is
 * named by a string.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class HardwareBindingDto
{
    public Guid Id { get; init; }
    public Guid ConnectionId { get; init; }
    public int ProtocolAddress { get; init; }
    public required string TargetType { get; init; }
    public Guid TargetElementId { get; init; }
    public string? Description { get; init; }
}
