/*
 * Carries the archive, organization and requesting-user ids together with the full set of editable
 * archive fields. The field names match those the create handler reads from its command.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

/// <summary>
/// Command to update an existing archive record
/// </summary>
public class UpdateArchiveCommand : ICommand<Result<UpdateArchiveResult>>
{
    public Guid ArchiveId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    
    /// <summary>
    /// Name defaults to an empty string rather than null. The other text fields stay null when not
    /// set.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CatalogNumber { get; set; }
    public ArchiveType ArchiveType { get; set; }
    
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string? Railroad { get; set; }
    public string? OriginalOwner { get; set; }
    
    public string? AcquisitionSource { get; set; }
    public DateTime? AcquisitionDate { get; set; }
    public string? ProvenanceNotes { get; set; }
    
    public Guid? DonorUserId { get; set; }
    public string? DonorName { get; set; }
    /// <summary>
    /// Being a plain bool, this defaults to false when it is not supplied.
    /// </summary>
    public bool RequiresDonorAttribution { get; set; }
    
    public string? Material { get; set; }
    public string? Dimensions { get; set; }
    public string? Condition { get; set; }
    public string? StorageLocation { get; set; }
    
    public bool IsDigitized { get; set; }
    public string? DigitalAssetUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? DigitalFormat { get; set; }
    /// <summary>
    /// The size is nullable, so an unknown size can be left unset.
    /// </summary>
    public decimal? DigitalSizeMB { get; set; }
    
    public bool IsPubliclyVisible { get; set; }
    /// <summary>
    /// DisplayPriority may be null, while IsPubliclyVisible always carries a value and defaults to
    /// false.
    /// </summary>
    public int? DisplayPriority { get; set; }
}
