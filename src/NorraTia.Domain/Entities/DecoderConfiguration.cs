using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Stores decoder programming configuration for a rolling stock item.
/// Supports multi-tenant organizations and JMRI roster synchronization.
/// </summary>
public class DecoderConfiguration : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Tenant key; every domain event raised here carries it along with RollingStockId.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    // Optional: link to shared DecoderProfile for standard NMRA configurations
    public Guid? DecoderProfileId { get; private set; }

    // ===== Decoder Identity =====

    /// <summary>Decoder family from JMRI XML: "Legacy PSX/PSXreg", "ESU LokSound 5", "sCoutX", etc.</summary>
    public string? DecoderFamily { get; private set; }

    /// <summary>Specific model within the family: "PSX-AR", "64OP-2NSPM", "LokSound 5 Soundmodule", etc.</summary>
    public string? DecoderModel { get; private set; }

    /// <summary>Manufacturer's free-text comment from the decoder</summary>
    public string? DecoderComment { get; private set; }

    /// <summary>Manufacturer ID (CV 8). NMRA-assigned.</summary>
    public int? ManufacturerId { get; private set; }

    /// <summary>Decoder version/software ID</summary>
    public int? DecoderVersion { get; private set; }

    /// <summary>Maximum function number (F0–F68) supported by this decoder</summary>
    public int MaxFunctionNumber { get; private set; } = 28;

    // ===== DCC Decoder Configuration Variables (CVs) =====

    // Address Configuration
    public int? PrimaryAddress { get; private set; }
    public int? ExtendedAddress { get; private set; }
    public bool IsLongAddress { get; private set; }
    public int? ConsistAddress { get; private set; }
    public bool? ConsistDirection { get; private set; }

    // Speed Control
    public int? StartVoltage { get; private set; }
    public int? MidVoltage { get; private set; }
    public int? MaxVoltage { get; private set; }
    public int? AccelerationRate { get; private set; }
    public int? DecelerationRate { get; private set; }

    // Speed Step & Table
    public int? SpeedTableSelection { get; private set; }
    public string? SpeedTableJson { get; private set; }

    // Advanced Settings
    /// <summary>DCC Speed Step mode: 14, 28, or 128 speed steps</summary>
    public int SpeedStepMode { get; private set; } = 28;

    /// <summary>Raw CV 29 configuration byte — includes DC flag (bit 2), speed table flag (bit 4), long address flag (bit 5)</summary>
    public int? ConfigurationByte { get; private set; }

    /// <summary>DC operation enabled — CV 29 bit 2.</summary>
    public bool? DCEnabled { get; private set; }

    /// <summary>Custom speed table active — CV 29 bit 4.</summary>
    public bool? SpeedTableEnabled { get; private set; }

    /// <summary>Back EMF (BEMF) load compensation enabled.</summary>
    public bool? BackEMFEnabled { get; private set; }

    /// <summary>
    /// CV storage as a JSON object keyed by CV number string, e.g. {"1": 3, "2": 4, "29": 6}
    /// </summary>
    public string? CvValuesJson { get; private set; }

    // Function Mapping
    /// <summary>Function key labels, e.g. ["Bell","Horn","Lights","","","",""]</summary>
    public string? FunctionLabelsJson { get; private set; }

    /// <summary>Functions protected by lockout</summary>
    public string? FunctionLockableJson { get; private set; }

    /// <summary>Functions visible in throttle</summary>
    public string? FunctionVisibleJson { get; private set; }

    /// <summary>References to function button icons</summary>
    public string? FunctionImagesJson { get; private set; }

    // Sound Labels
    /// <summary>Named sound/CV slot labels</summary>
    public string? SoundLabelsJson { get; private set; }

    // ===== JMRI Integration =====

    /// <summary>JMRI roster entry ID</summary>
    public string? JmriRosterId { get; private set; }

    /// <summary>Roster group assignment in JMRI (e.g., "Atlantic Division")</summary>
    public string? JmriRosterGroup { get; private set; }

    /// <summary>JMRI roster XML filename</summary>
    public string? JmriFileName { get; private set; }

    /// <summary>Last time this config was synced with (imported from or exported to) JMRI</summary>
    public DateTime? LastSyncedWithJmri { get; private set; }

    /// <summary>
    /// Sync status with JMRI: "Synced" | "Modified" | "Imported" | null (never synced)
    /// </summary>
    public string? JmriSyncStatus { get; private set; }

    /// <summary>JMRI decoder speed table parameters</summary>
    public string? JmriSpeedProfileJson { get; private set; }

    public Guid? DecoderDefinitionId { get; private set; }

    // ===== DCC Programming Records =====

    public DateTime? LastProgrammedAt { get; private set; }
    public Guid? LastProgrammedByUserId { get; private set; }
    public string? ProgrammingNotes { get; private set; }

    // ===== Constructors =====

    private DecoderConfiguration() { }

    /// <summary>
    /// Both IDs must be non-empty. Raises a created event that holds the whole configuration
    /// object.
    /// </summary>
    public static DecoderConfiguration Create(
        Guid organizationId,
        Guid rollingStockId,
        int? primaryAddress = null,
        int? extendedAddress = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (rollingStockId == Guid.Empty) throw new ArgumentException("Rolling stock ID is required", nameof(rollingStockId));

        var config = new DecoderConfiguration
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            PrimaryAddress = primaryAddress,
            ExtendedAddress = extendedAddress,
            IsLongAddress = extendedAddress > 127,
            CreatedAt = DateTime.UtcNow
        };

        config.AddDomainEvent(new DecoderConfigurationCreatedEvent(config));
        return config;
    }

    public static DecoderConfiguration CreateFromJmriImport(
        Guid organizationId,
        Guid rollingStockId,
        string jmriRosterId,
        string? jmriFileName = null)
    {
        // Reuses Create for validation and the created event, then stamps the import details
        // directly so no updated event is raised.
        var config = Create(organizationId, rollingStockId);
        config.JmriRosterId = jmriRosterId;
        config.JmriFileName = jmriFileName;
        config.JmriSyncStatus = "Imported";
        config.LastSyncedWithJmri = DateTime.UtcNow;
        return config;
    }

    // ===== Identity Setters =====

    public void SetDecoderIdentity(string? family, string? model, int? manufacturerId = null, int? version = null, string? comment = null)
    {
        DecoderFamily = family;
        DecoderModel = model;
        ManufacturerId = manufacturerId;
        DecoderVersion = version;
        DecoderComment = comment;
        Touch();
    }

    /// <summary>
    /// Accepts 0 through 68 inclusive, matching the F0–F68 range of MaxFunctionNumber.
    /// </summary>
    public void SetMaxFunctionNumber(int maxFunction)
    {
        if (maxFunction < 0 || maxFunction > 68)
            throw new ArgumentException("Max function must be between 0 and 68", nameof(maxFunction));
        MaxFunctionNumber = maxFunction;
        Touch();
    }

    // ===== DCC Address Setters =====

    public void SetDccAddress(int? primaryAddress, int? extendedAddress, bool useLongAddress)
    {
        // Null passes these range checks, so either address may be cleared. useLongAddress is
        // stored as given and is not checked against which address is present.
        if (primaryAddress is < 1 or > 127)
            throw new ArgumentException("Primary address must be between 1 and 127", nameof(primaryAddress));
        if (extendedAddress is < 128 or > 9999)
            throw new ArgumentException("Extended address must be between 128 and 9999", nameof(extendedAddress));

        PrimaryAddress = primaryAddress;
        ExtendedAddress = extendedAddress;
        IsLongAddress = useLongAddress;
        Touch();
    }

    public void SetConsistAddress(int? address, bool? directionReversed = null)
    {
        ConsistAddress = address;
        ConsistDirection = directionReversed;
        Touch();
    }

    /// <summary>
    /// Returns null when the selected address kind was never set, even if the other one exists.
    /// </summary>
    public int? GetActiveAddress() => IsLongAddress ? ExtendedAddress : PrimaryAddress;

    // ===== Speed Control Setters =====

    public void SetSpeedControl(
        int? startVoltage = null,
        int? midVoltage = null,
        int? maxVoltage = null,
        int? accelerationRate = null,
        int? decelerationRate = null)
    {
        StartVoltage = startVoltage;
        MidVoltage = midVoltage;
        MaxVoltage = maxVoltage;
        AccelerationRate = accelerationRate;
        DecelerationRate = decelerationRate;
        Touch();
    }

    public void SetSpeedStepMode(int mode)
    {
        // Only 14, 28 or 128 are accepted; any other value throws and leaves the current mode
        // unchanged.
        if (mode is not (14 or 28 or 128))
            throw new ArgumentException("Speed step mode must be 14, 28, or 128", nameof(mode));
        SpeedStepMode = mode;
        Touch();
    }

    public void SetSpeedTable(string? speedTableJson) { SpeedTableJson = speedTableJson; Touch(); }

    /// <summary>
    /// Derives DCEnabled from bit 2 (0x04), SpeedTableEnabled from bit 4 (0x10) and IsLongAddress
    /// from bit 5 (0x20). For example 0x26 gives DC on, speed table off, long address on. This
    /// overwrites any IsLongAddress set through SetDccAddress.
    /// </summary>
    public void SetConfigurationByte(int cv29)
    {
        ConfigurationByte = cv29;
        DCEnabled = (cv29 & 0x04) != 0;
        SpeedTableEnabled = (cv29 & 0x10) != 0;
        IsLongAddress = (cv29 & 0x20) != 0;
        Touch();
    }

    public void SetBackEMFEnabled(bool? enabled) { BackEMFEnabled = enabled; Touch(); }
    public void SetCvValues(string? cvValuesJson) { CvValuesJson = cvValuesJson; Touch(); }

    public void SetFunctionLabels(
        string? labelsJson,
        string? lockableJson = null,
        string? visibleJson = null,
        string? imagesJson = null)
    {
        FunctionLabelsJson = labelsJson;
        FunctionLockableJson = lockableJson;
        FunctionVisibleJson = visibleJson;
        FunctionImagesJson = imagesJson;
        Touch();
    }

    public void SetSoundLabels(string? soundLabelsJson) { SoundLabelsJson = soundLabelsJson; Touch(); }

    // ===== JMRI Sync =====

    public void SetJmriSync(string jmriRosterId, string? rosterGroup = null, string? fileName = null)
    {
        JmriRosterId = jmriRosterId;
        JmriRosterGroup = rosterGroup;
        JmriFileName = fileName;
        // Marks the record "Synced"; any later change has to call MarkAsModified to move it back
        // to "Modified".
        JmriSyncStatus = "Synced";
        LastSyncedWithJmri = DateTime.UtcNow;
        Touch();
    }

    public void MarkAsModified() { JmriSyncStatus = "Modified"; Touch(); }
    public void SetJmriSpeedProfile(string? speedProfileJson) { JmriSpeedProfileJson = speedProfileJson; Touch(); }

    // ===== Programming Records =====

    public void RecordProgrammingSession(Guid userId, string? notes = null)
    {
        LastProgrammedAt = DateTime.UtcNow;
        LastProgrammedByUserId = userId;
        ProgrammingNotes = notes;
        Touch();
    }

    public void LinkToDecoderProfile(Guid? profileId) { DecoderProfileId = profileId; Touch(); }

    // ===== Lifecycle =====

    public void SetDecoderDefinition(Guid? decoderDefinitionId)
    {
        // Sets UpdatedAt directly instead of calling Touch, so linking a definition raises no
        // updated event.
        DecoderDefinitionId = decoderDefinitionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete()
    {
        // Deleting twice throws, so only one deleted event is ever raised per configuration.
        if (DeletedAt.HasValue) throw new InvalidOperationException("Configuration is already deleted.");
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new DecoderConfigurationDeletedEvent(Id, OrganizationId, RollingStockId));
    }

    /// <summary>
    /// Every mutator funnels through here. It always refreshes UpdatedAt but queues at most one
    /// updated event per batch of pending events, and none once the configuration is deleted.
    /// </summary>
    private void Touch()
    {
        UpdatedAt = DateTime.UtcNow;
        if (DeletedAt.HasValue) return;
        if (DomainEvents.OfType<DecoderConfigurationUpdatedEvent>().Any()) return;
        AddDomainEvent(new DecoderConfigurationUpdatedEvent(Id, OrganizationId, RollingStockId));
    }
}

// ===== Domain Events =====

public class DecoderConfigurationCreatedEvent : IDomainEvent
{
    public DecoderConfiguration Configuration { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public DecoderConfigurationCreatedEvent(DecoderConfiguration configuration)
    {
        Configuration = configuration;
        OccurredAt = DateTime.UtcNow;
    }
}

public class DecoderConfigurationUpdatedEvent : IDomainEvent
{
    public Guid DecoderConfigurationId { get; }
    public Guid OrganizationId { get; }
    public Guid RollingStockId { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public DecoderConfigurationUpdatedEvent(Guid decoderConfigurationId, Guid organizationId, Guid rollingStockId)
    {
        DecoderConfigurationId = decoderConfigurationId;
        OrganizationId = organizationId;
        RollingStockId = rollingStockId;
        OccurredAt = DateTime.UtcNow;
    }
}

public class DecoderConfigurationDeletedEvent : IDomainEvent
{
    public Guid DecoderConfigurationId { get; }
    public Guid OrganizationId { get; }
    public Guid RollingStockId { get; }
    public DateTime OccurredAt { get; }

    [JsonConstructor]
    public DecoderConfigurationDeletedEvent(Guid decoderConfigurationId, Guid organizationId, Guid rollingStockId)
    {
        DecoderConfigurationId = decoderConfigurationId;
        OrganizationId = organizationId;
        RollingStockId = rollingStockId;
        OccurredAt = DateTime.UtcNow;
    }
}
