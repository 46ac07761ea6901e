/*
 * Models an uploaded image attached to another record through EntityId and EntityType and scoped
 * to an organization. It carries the storage location, the display placement, and the results of
 * vision classification and inline AI analysis. Create validates the URL, file name and size,
 * marks a photo with display order 0 as primary and raises PhotoUploadedEvent; the shorter
 * overload forwards to it with size -1. Afterwards each mutator overwrites its fields and
 * refreshes UpdatedAt. Delete and Restore toggle the DeletedAt soft-delete marker. Primary flags
 * change one photo at a time, and this class never looks at sibling photos.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

// ============================================
// PHOTO ENTITY
// ============================================

public class Photo : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT FIELDS
    // ============================================
    
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    // ============================================
    // PROPERTIES
    // ============================================
    
    public Guid EntityId { get; private set; }
    /// <summary>
    /// A free-form type name paired with EntityId. Create accepts it without validation, and
    /// nothing here ties it to an existing entity.
    /// </summary>
    public string EntityType { get; private set; } = string.Empty;
    public Guid? ArchiveId { get; private set; }
    public virtual Archive? Archive { get; private set; }
    public string StorageUrl { get; private set; } = string.Empty;
    public string? ThumbnailUrl { get; private set; }
    public string FileName { get; private set; } = string.Empty;
    public string ContentType { get; private set; } = string.Empty;
    public long FileSize { get; private set; }
    public PhotoPosition Position { get; private set; }
    public int DisplayOrder { get; private set; }
    public string? Caption { get; private set; }
    public bool IsPrimary { get; private set; }
    public Guid UploadedById { get; private set; }
    public virtual ApplicationUser UploadedBy { get; private set; } = null!;
    
    /// <summary>
    /// Starts as an empty PhotoMetadata, so a new instance never has a null Metadata;
    /// UpdateMetadata replaces it as a whole.
    /// </summary>
    public PhotoMetadata Metadata { get; private set; } = new();
    
    /// <summary>
    /// Alias for StorageUrl to maintain compatibility with InventoryItem
    /// </summary>
    public string Url => StorageUrl;
    
    /// <summary>
    /// JSON string containing AI analysis results (filename patterns, EXIF, ML)
    /// </summary>
    public string? AnalysisResults { get; private set; }
    
    /// <summary>
    /// New photos default to Pending unless Create receives another status; UpdateAnalysisResults
    /// instead defaults to InlineAnalyzed.
    /// </summary>
    public VisionProcessingStatus VisionStatus { get; private set; } = VisionProcessingStatus.Pending;
    public Guid? VisionBatchId { get; private set; }
    public Guid? BatchCatalogJobId { get; private set; }
    public bool RequiresReview { get; private set; } = false;
    public string? SubjectCategory { get; private set; }
    public string? SubjectSubtype { get; private set; }
    public string? Purpose { get; private set; }
    public string? ManufacturerOriginal { get; private set; }
    public string? ManufacturerCanonical { get; private set; }
    public string? ConditionGrade { get; private set; }
    /// <summary>
    /// Unlike the other classification fields, this one is not cleared when UpdateClassification
    /// omits it.
    /// </summary>
    public int? ClassificationVersion { get; private set; }
    public string? IdentificationSystemHint { get; private set; }
    public Guid? VisionAnalysisLogId { get; private set; }
    public DateTime? AnalysisCompletedAt { get; private set; }
    
    // ============================================
    // INLINE ANALYSIS FIELDS (for dev/demo mode)
    // ============================================
    
    /// <summary>
    /// AI confidence score (0-1) when inline analyzed
    /// </summary>
    public decimal? AiConfidence { get; private set; }
    
    /// <summary>
    /// The prompt used for inline AI analysis
    /// </summary>
    public string? AiPromptUsed { get; private set; }
    
    /// <summary>
    /// Type of inline analysis performed (quick, standard, expert)
    /// </summary>
    public AnalysisType? AnalysisType { get; private set; }
    
    /// <summary>
    /// Source of upload: InventoryScan (desktop) or Manual (dashboard)
    /// </summary>
    public PhotoUploadSource UploadSource { get; private set; } = PhotoUploadSource.Manual;
    
    /// <summary>
    /// Parameterless for object materialization; it sets none of the fields that Create validates,
    /// so application code builds instances through Create.
    /// </summary>
    private Photo() { }
    
    public static Photo Create(
        Guid organizationId,
        Guid entityId,
        string entityType,
        string storageUrl,
        string fileName,
        string contentType,
        long fileSize,
        PhotoPosition position,
        Guid uploadedById,
        int displayOrder = 0,
        VisionProcessingStatus visionStatus = VisionProcessingStatus.Pending,
        bool requiresReview = false,
        Guid? visionAnalysisLogId = null,
        Guid? visionBatchId = null,
        Guid? archiveId = null,
        string? subjectCategory = null,
        string? subjectSubtype = null,
        string? purpose = null,
        string? manufacturerOriginal = null,
        string? manufacturerCanonical = null,
        string? conditionGrade = null,
        int? classificationVersion = null,
        string? identificationSystemHint = null,
        PhotoUploadSource uploadSource = PhotoUploadSource.Manual)
    {
        // Whitespace-only values are rejected as well as null or empty ones; contentType and
        // entityType are not checked at all.
        if (string.IsNullOrWhiteSpace(storageUrl))
            throw new ArgumentException("Storage URL is required", nameof(storageUrl));
        
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name is required", nameof(fileName));
        
        // Any positive size passes, and so does exactly -1 as the unknown-size marker. For
        // example, 0 and -2 throw, while 1 and -1 pass.
        if (fileSize <= 0 && fileSize != -1) // Allow -1 for unknown size
            throw new ArgumentException("File size must be positive or -1 for unknown", nameof(fileSize));
        
        // Caption, ThumbnailUrl, AnalysisResults and BatchCatalogJobId are not parameters, so they
        // start null; IsPrimary is decided after construction.
        var photo = new Photo
        {
            OrganizationId = organizationId,
            EntityId = entityId,
            EntityType = entityType,
            ArchiveId = archiveId,
            StorageUrl = storageUrl,
            FileName = fileName,
            ContentType = contentType,
            FileSize = fileSize,
            Position = position,
            DisplayOrder = displayOrder,
            UploadedById = uploadedById,
            CreatedAt = DateTime.UtcNow,
            VisionStatus = visionStatus,
            RequiresReview = requiresReview,
            VisionAnalysisLogId = visionAnalysisLogId,
            VisionBatchId = visionBatchId,
            SubjectCategory = subjectCategory,
            SubjectSubtype = subjectSubtype,
            Purpose = purpose,
            ManufacturerOriginal = manufacturerOriginal,
            ManufacturerCanonical = manufacturerCanonical,
            ConditionGrade = conditionGrade,
            ClassificationVersion = classificationVersion,
            IdentificationSystemHint = identificationSystemHint,
            UploadSource = uploadSource
        };
        
        // First photo is primary by default
        if (displayOrder == 0)
            photo.IsPrimary = true;
        
        // Raised only after every field is assigned, so the event reads photo.Id and
        // OrganizationId as they stand on the finished object.
        photo.AddDomainEvent(new PhotoUploadedEvent(photo.Id, photo.OrganizationId));
        
        return photo;
    }
    
    /// <summary>
    /// Creates a photo for an already stored upload whose size is not known (recorded as -1).
    /// </summary>
    public static Photo Create(
        Guid organizationId,
        Guid entityId,
        string entityType,
        string storageUrl,
        string storageKey,
        string contentType,
        PhotoPosition position,
        Guid userId,
        int displayOrder,
        VisionProcessingStatus status)
        => Create(organizationId, entityId, entityType, storageUrl, storageKey, contentType, -1,
            position, userId, displayOrder, status);

    /// <summary>
    /// Position, order and caption are overwritten together. Moving displayOrder to or from 0
    /// leaves IsPrimary unchanged, because only Create derives that flag from the order.
    /// </summary>
    public void UpdateDetails(PhotoPosition position, int displayOrder, string? caption)
    {
        Position = position;
        DisplayOrder = displayOrder;
        Caption = caption;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Updates the EntityId - used when photos are uploaded before the entity is created
    /// </summary>
    public void SetEntityId(Guid entityId)
    {
        // Only the ID changes and EntityType keeps its earlier value; ReassignToEntity is the path
        // when the target kind also differs.
        EntityId = entityId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Updates the EntityId and EntityType - used when photos are uploaded before the entity is created
    /// </summary>
    public void ReassignToEntity(Guid entityId, string entityType)
    {
        EntityId = entityId;
        EntityType = entityType;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetThumbnailUrl(string thumbnailUrl)
    {
        ThumbnailUrl = thumbnailUrl;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void UpdateMetadata(PhotoMetadata metadata)
    {
        Metadata = metadata;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisionStatus(VisionProcessingStatus status)
    {
        VisionStatus = status;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRequiresReview(bool requiresReview)
    {
        RequiresReview = requiresReview;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisionAnalysisLog(Guid? logId)
    {
        VisionAnalysisLogId = logId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisionBatch(Guid? batchId)
    {
        VisionBatchId = batchId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetBatchCatalogJob(Guid? jobId)
    {
        BatchCatalogJobId = jobId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// SetAsPrimary and UnsetAsPrimary are fixed-value forms of SetPrimary. All three write only
    /// this photo's flag and UpdatedAt.
    /// </summary>
    public void SetAsPrimary()
    {
        IsPrimary = true;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetPrimary(bool isPrimary)
    {
        IsPrimary = isPrimary;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void UnsetAsPrimary()
    {
        IsPrimary = false;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void Delete()
    {
        // Soft delete: the row keeps all its data and only gains a DeletedAt timestamp. A repeated
        // call moves the timestamp forward and raises another PhotoDeletedEvent.
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new PhotoDeletedEvent(this));
    }
    
    public void Restore()
    {
        // Clearing DeletedAt undoes Delete. No event is raised here, but UpdatedAt still advances.
        DeletedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Updates AI analysis results for inline analysis (dev/demo mode)
    /// </summary>
    public void UpdateAnalysisResults(
        string analysisResults,
        VisionProcessingStatus status = VisionProcessingStatus.InlineAnalyzed,
        decimal? aiConfidence = null,
        string? aiPromptUsed = null,
        AnalysisType? analysisType = null)
    {
        // AnalysisCompletedAt and UpdatedAt come from two separate clock reads. Confidence, prompt
        // and type are overwritten even when omitted, so a call without them resets earlier values
        // to null.
        AnalysisResults = analysisResults;
        AnalysisCompletedAt = DateTime.UtcNow;
        VisionStatus = status;
        AiConfidence = aiConfidence;
        AiPromptUsed = aiPromptUsed;
        AnalysisType = analysisType;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateClassification(
        string? subjectCategory,
        string? subjectSubtype,
        string? purpose,
        string? manufacturerOriginal,
        string? manufacturerCanonical,
        string? conditionGrade,
        bool requiresReview,
        int? classificationVersion = null)
    {
        // Every string classification field is replaced as passed, so passing null clears it, and
        // RequiresReview is set in the same call.
        SubjectCategory = subjectCategory;
        SubjectSubtype = subjectSubtype;
        Purpose = purpose;
        ManufacturerOriginal = manufacturerOriginal;
        ManufacturerCanonical = manufacturerCanonical;
        ConditionGrade = conditionGrade;
        RequiresReview = requiresReview;
        // For example, passing a null version to a photo whose ClassificationVersion is 2 leaves
        // it at 2, while passing 3 sets it to 3.
        if (classificationVersion.HasValue) ClassificationVersion = classificationVersion;
        UpdatedAt = DateTime.UtcNow;
    }
}
