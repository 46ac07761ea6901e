/*
 * Declares the location tree query, which takes no parameters and asks for a list of location
 * DTOs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Locations;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetLocationTreeQuery : IQuery<List<LocationDto>>
{
}
