/*
 * Carries the input for creating an archive record under an organization, with optional date
 * range, provenance, donor, physical, digital and display details; its reply comes wrapped in a
 * Result of CreateArchiveResult.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

public class CreateArchiveCommand : ICommand<Result<CreateArchiveResult>>
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Identifies who made the request, held apart from the organization the archive is created in.
    /// </summary>
    public Guid RequestingUserId { get; set; }

    /// <summary>
    /// Name starts as an empty string rather than null; the other text fields here are nullable and
    /// may be left unset.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
    public string? CatalogNumber { get; set; }
    public ArchiveType ArchiveType { get; set; }

    // Date range
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }

    // Related context
    public string? Railroad { get; set; }

    // Provenance
    public string? OriginalOwner { get; set; }
    public string? AcquisitionSource { get; set; }
    public DateTime? AcquisitionDate { get; set; }
    public string? ProvenanceNotes { get; set; }

    // Donor tracking
    public Guid? DonorUserId { get; set; }
    public string? DonorName { get; set; }
    public bool RequiresDonorAttribution { get; set; }

    // Physical details
    public string? Material { get; set; }
    public string? Dimensions { get; set; }
    public string? Condition { get; set; }
    public string? StorageLocation { get; set; }

    // Digital asset
    public bool IsDigitized { get; set; }
    public string? DigitalAssetUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? DigitalFormat { get; set; }
    /// <summary>
    /// Size of the digital asset in megabytes as a nullable decimal, so fractional sizes such as
    /// 2.5 fit and null leaves it unset.
    /// </summary>
    public decimal? DigitalSizeMB { get; set; }

    // Display settings
    public bool IsPubliclyVisible { get; set; }
    public int? DisplayPriority { get; set; }
}
