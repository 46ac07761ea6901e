/*
 * Parameterless request for the current organization's full location tree.
 */
using NorraTia.Application.DTOs.Locations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetLocationTreeQuery : IQuery<List<LocationDto>>
{
}
