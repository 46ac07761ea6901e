using System;
using NorraTia.Application.DTOs.Webb;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Webb;

/// <summary>
/// Query to get authoring session details
/// </summary>
public sealed record GetWebbAuthoringSessionQuery(Guid SessionId) : IQuery<WebbAuthoringSessionDto>;
