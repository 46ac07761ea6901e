/*
 * Stores one hardware connection of a layout as a numbered slot. The slot is either empty
 * (DriverType null) or populated with a driver, an address, capability flags and a driver config,
 * along with which running instance currently claims it. CreateEmptySlot makes empty slots,
 * PopulateSlot or ApplyLearnedConfig fill them, and ClearSlot empties them again. Create instead
 * builds a populated connection with no slot number, which AssignSlot can number later. Claim and
 * Release change only the three claim columns and UpdatedAt, and RowVersion lets the ORM detect
 * concurrent writes to the same row.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Hardware connections within a layout (§12.2).
/// </summary>
public class LayoutHardwareConnection : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public int? SlotNumber { get; private set; }
    public string? Name { get; private set; }

    /// <summary>
    /// Marks a row-version concurrency token: the database changes it on every write, and an update
    /// based on a stale value fails instead of overwriting the other writer's changes.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Timestamp]
    public byte[]? RowVersion { get; private set; }

    public string DisplayName { get; private set; } = string.Empty;
    /// <summary>Driver key; null for empty slots.</summary>
    public string? DriverType { get; private set; }
    /// <summary>Driver-specific connection address; null for empty slots.</summary>
    public string? ConnectionString { get; private set; }
    public bool CanTrackPower { get; private set; }
    public bool CanLocoControl { get; private set; }
    public bool CanTurnoutControl { get; private set; }
    public bool CanDetection { get; private set; }
    public bool CanSignalControl { get; private set; }
    public bool CanRailCom { get; private set; }
    public bool CanProgramming { get; private set; }
    /// <summary>
    /// IsEnabled and AutoConnect default to true, which is what Create produces; CreateEmptySlot
    /// overrides both to false.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;
    public bool IsPrimary { get; private set; }
    public bool AutoConnect { get; private set; } = true;
    public int SortOrder { get; private set; }
    /// <summary>Driver-specific configuration blob (JSON) preserved across CRUD updates.</summary>
    public string? DriverConfig { get; private set; }
    /// <summary>Where the most recent edit came from (e.g. "learn" for an applied learned config).</summary>
    public string? LastModifiedSource { get; private set; }

    /// <summary>
    /// Identity of the running instance that has claimed this connection.
    /// These columns are cleared on release. Null on a connection
    /// means "not currently claimed by any running instance".
    /// </summary>
    public Guid? ClaimedByInstanceId { get; private set; }
    public string? ClaimedByMachine { get; private set; }
    public DateTime? ClaimedAt { get; private set; }

    /// <summary>
    /// An empty slot is recognized by DriverType alone; ConnectionString and DisplayName are not
    /// consulted.
    /// </summary>
    public bool IsEmptySlot => DriverType == null;

    private LayoutHardwareConnection() { }

    /// <summary>
    /// Nothing is validated here. SlotNumber stays null and every capability flag stays false, so
    /// the connection is enabled and auto-connecting but declares no capabilities until Update or
    /// PopulateSlot runs.
    /// </summary>
    public static LayoutHardwareConnection Create(
        Guid organizationId,
        Guid layoutId,
        string driverType,
        string connectionString,
        string displayName)
    {
        return new LayoutHardwareConnection
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            DriverType = driverType,
            ConnectionString = connectionString,
            DisplayName = displayName,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The slot number is validated before construction, so an out-of-range slot throws and no
    /// entity is created; the new slot starts disabled with auto-connect off.
    /// </summary>
    public static LayoutHardwareConnection CreateEmptySlot(Guid organizationId, Guid layoutId, int slotNumber)
    {
        ValidateSlotNumber(slotNumber);
        return new LayoutHardwareConnection
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            SlotNumber = slotNumber,
            DriverType = null,
            ConnectionString = null,
            DisplayName = string.Empty,
            IsEnabled = false,
            AutoConnect = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Renumbers the connection whether or not it already had a slot, using the same 1 to 20 check
    /// as CreateEmptySlot.
    /// </summary>
    public void AssignSlot(int slotNumber)
    {
        ValidateSlotNumber(slotNumber);
        SlotNumber = slotNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Rename(string? name)
    {
        // Blank or whitespace-only input is stored as null rather than an empty string, and any
        // other name is trimmed, so "  Yard  " becomes "Yard".
        Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Inclusive bounds used by ValidateSlotNumber and quoted in its exception message.
    /// </summary>
    public const int MinSlotNumber = 1;
    public const int MaxSlotNumber = 20;

    private static void ValidateSlotNumber(int slotNumber)
    {
        // Both ends are inclusive: 1 and 20 pass, while 0 and 21 throw ArgumentOutOfRangeException
        // carrying the rejected value.
        if (slotNumber < MinSlotNumber || slotNumber > MaxSlotNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(slotNumber), slotNumber,
                $"Slot number must be between {MinSlotNumber} and {MaxSlotNumber} (HS-1 20-slot pool).");
        }
    }

    /// <summary>
    /// Fills every driver field in one call and always sets IsEnabled to true. SlotNumber, Name and
    /// the claim columns keep their current values, and source goes into LastModifiedSource.
    /// </summary>
    public void PopulateSlot(
        string driverType,
        string connectionString,
        string displayName,
        bool canTrackPower,
        bool canLocoControl,
        bool canTurnoutControl,
        bool canDetection,
        bool canSignalControl,
        bool canRailCom,
        bool canProgramming,
        bool isPrimary,
        bool autoConnect,
        int sortOrder,
        string? driverConfig,
        string source)
    {
        DriverType = driverType;
        ConnectionString = connectionString;
        DisplayName = displayName;
        CanTrackPower = canTrackPower;
        CanLocoControl = canLocoControl;
        CanTurnoutControl = canTurnoutControl;
        CanDetection = canDetection;
        CanSignalControl = canSignalControl;
        CanRailCom = canRailCom;
        CanProgramming = canProgramming;
        IsPrimary = isPrimary;
        IsEnabled = true;
        AutoConnect = autoConnect;
        SortOrder = sortOrder;
        DriverConfig = driverConfig;
        LastModifiedSource = source;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the connection to the same field values CreateEmptySlot gives a new slot and also
    /// drops any claim. SlotNumber, Name and SortOrder are kept, and source is recorded.
    /// </summary>
    public void ClearSlot(string source)
    {
        DriverType = null;
        ConnectionString = null;
        DriverConfig = null;
        DisplayName = string.Empty;
        CanTrackPower = false;
        CanLocoControl = false;
        CanTurnoutControl = false;
        CanDetection = false;
        CanSignalControl = false;
        CanRailCom = false;
        CanProgramming = false;
        IsPrimary = false;
        IsEnabled = false;
        AutoConnect = false;
        ClaimedByInstanceId = null;
        ClaimedByMachine = null;
        ClaimedAt = null;
        LastModifiedSource = source;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Changes only the config blob, its source and UpdatedAt; driver type, address and flags stay
    /// as they are.
    /// </summary>
    public void SetDriverConfig(string? driverConfig, string source)
    {
        DriverConfig = driverConfig;
        LastModifiedSource = source;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites every editable field including IsEnabled, whereas PopulateSlot always enables;
    /// SlotNumber, Name and the claim columns are left alone.
    /// </summary>
    public void Update(
        string displayName,
        string connectionString,
        string driverType,
        bool canTrackPower,
        bool canLocoControl,
        bool canTurnoutControl,
        bool canDetection,
        bool canSignalControl,
        bool canRailCom,
        bool canProgramming,
        bool isPrimary,
        bool isEnabled,
        bool autoConnect,
        int sortOrder,
        string? driverConfig,
        string lastModifiedSource)
    {
        DisplayName = displayName;
        ConnectionString = connectionString;
        DriverType = driverType;
        CanTrackPower = canTrackPower;
        CanLocoControl = canLocoControl;
        CanTurnoutControl = canTurnoutControl;
        CanDetection = canDetection;
        CanSignalControl = canSignalControl;
        CanRailCom = canRailCom;
        CanProgramming = canProgramming;
        IsPrimary = isPrimary;
        IsEnabled = isEnabled;
        AutoConnect = autoConnect;
        SortOrder = sortOrder;
        DriverConfig = driverConfig;
        LastModifiedSource = lastModifiedSource;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Apply a learned hardware configuration to an existing saved connection.
    /// </summary>
    public void ApplyLearnedConfig(
        string driverType,
        string connectionString,
        string? driverConfig,
        bool canTrackPower,
        bool canLocoControl,
        bool canTurnoutControl,
        bool canDetection,
        bool canSignalControl,
        bool canRailCom,
        bool canProgramming)
    {
        // Both checks run before any assignment, so a missing driver type or address leaves the
        // connection unchanged.
        if (string.IsNullOrWhiteSpace(driverType))
            throw new ArgumentException("DriverType is required to apply a learned config.", nameof(driverType));
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("ConnectionString is required to apply a learned config.", nameof(connectionString));

        // Driver type and address are trimmed here, whereas Update and PopulateSlot store them as
        // given. DisplayName, IsPrimary, AutoConnect and SortOrder keep their existing values, and
        // the source is fixed to "learn" rather than passed in.
        DriverType = driverType.Trim();
        ConnectionString = connectionString.Trim();
        DriverConfig = driverConfig;
        CanTrackPower = canTrackPower;
        CanLocoControl = canLocoControl;
        CanTurnoutControl = canTurnoutControl;
        CanDetection = canDetection;
        CanSignalControl = canSignalControl;
        CanRailCom = canRailCom;
        CanProgramming = canProgramming;
        IsEnabled = true;
        LastModifiedSource = "learn";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites whatever claim is present without comparing it to instanceId first. ClaimedAt and
    /// UpdatedAt each read the clock separately, so they can differ slightly.
    /// </summary>
    public void Claim(Guid instanceId, string machineName)
    {
        ClaimedByInstanceId = instanceId;
        ClaimedByMachine = machineName;
        ClaimedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the same three claim columns that ClearSlot clears, but leaves every driver setting
    /// intact.
    /// </summary>
    public void Release()
    {
        ClaimedByInstanceId = null;
        ClaimedByMachine = null;
        ClaimedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Derived from the instance ID only; ClaimedByMachine and ClaimedAt are not consulted.
    /// </summary>
    public bool IsClaimed => ClaimedByInstanceId.HasValue;
}
