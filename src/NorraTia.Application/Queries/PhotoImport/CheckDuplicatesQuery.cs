using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PhotoImport;

/// <summary>
/// Query to check which photos already exist in the research library.
/// Uses perceptual hashing for visual similarity detection.
/// </summary>
public class CheckDuplicatesQuery : IQuery<CheckDuplicatesResult>
{
    /// <summary>
    /// Limits the duplicate check to one organisation's photos.
    /// </summary>
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// An empty list means there are no hashes to compare, so DuplicateHashes should come back
    /// empty.
    /// </summary>
    public List<string> PerceptualHashes { get; set; } = new();
    public bool CheckResearchLibrary { get; set; } = true;
}

public class CheckDuplicatesResult
{
    /// <summary>
    /// Holds the subset of the submitted hashes that already exist.
    /// </summary>
    public List<string> DuplicateHashes { get; set; } = new();
}
