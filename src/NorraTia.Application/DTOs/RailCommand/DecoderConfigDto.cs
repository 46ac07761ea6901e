/*
 * Holds a decoder's settings for one piece of rolling stock: address, speed steps, manufacturer
 * details, function labels and CV values. SpeedSteps defaults to 128 and CvValues to an empty
 * dictionary, while FunctionLabels is required and must always be supplied.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

public sealed class DecoderConfigDto
{
    public Guid    RollingStockId    { get; init; }
    public Guid?   DecoderProfileId  { get; init; }
    public int     DccAddress        { get; init; }
    public int     SpeedSteps        { get; init; } = 128;
    public string? Manufacturer      { get; init; }
    public string? Model             { get; init; }
    public required List<FunctionLabelDto> FunctionLabels { get; init; }
    public Dictionary<string, int> CvValues { get; init; } = [];
}

public sealed class FunctionLabelDto
{
    public int    Number    { get; init; }
    public required string Label { get; init; }
    public bool   Momentary { get; init; }
}
