/*
 * Carries one operations variable: a required name, type and default value, all as strings, plus
 * an optional group.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class OperationsVariableDto
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string VariableType { get; init; }
    public required string DefaultValue { get; init; }
    public string? GroupName { get; init; }
}
