/*
 * Query record for COO peer benchmarking, carrying one era code that defaults to empty.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

public record GetCooPeerBenchmarkingQuery : IQuery<Result<CooPeerBenchmarkingDto>>
{
    public string EraCode { get; init; } = string.Empty;
}
