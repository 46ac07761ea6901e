using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A commodity / freight code per docs/design/industries_and_consists.md §6.3
/// (open CodeTable as a per-tenant aggregate). The 1x9 classification is
/// split across the Group ROOT / Subgroup-block / Item-node abstraction per
/// §2.2 of that doc:
///   Letter and Control are layout-tier ROOT fields on GroupStyle below
///   LoadType, Class, and Description are tenant-tier BY-VALUE fields on
///   THIS entity.
/// The root level and tenant level are intentionally flattened — LoadType
/// (Cargo/Empty/NotSet) is the root cleanliness gate, and the FreightType
/// row carries the by-value classification so the engine never joins.
/// </summary>
public class FreightType : BaseEntity, IModelerOverrideEntity
{
    /// <summary>
    /// Null OrganizationId gives a row with no owning tenant; Create accepts null for it.
    /// </summary>
    public Guid? OrganizationId { get; set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>Optional NMRA / RSP code (e.g. "PC" per NMRA 2.1.5). Tenant-managed.</summary>
    public string? NmraCode { get; private set; }

    /// <summary>RSP classification — sets the Producer / Distributer / Consumer role
    /// automatically from the first 2/3 digits of the hierarchical code.
    /// docs/design/free_market_agents.md §6.2.</summary>
    public string? RspCode { get; private set; }

    /// <summary>Per-tenant override of the role derived from <see cref="RspCode"/>.
    /// Optional — null means “derive from RspCode at industry seat-fill time”
    /// (short-code lookup) or “no automatic seat assignment” (plain name).
    /// docs/design/free_market_agents.md §11.7.4.</summary>
    public ProductionRole? DefaultProductionRole { get; private set; }

    /// <summary>Optional NMRA description (e.g. "Box Truck (Mechanical Refrigerator)").</summary>
    public string? Description { get; private set; }

    /// <summary>If true, this code can be physically mixed / consolidated; if false, it travels pure.</summary>
    public bool CanMix { get; private set; } = true;

    /// <summary>True for passenger consist — "no freight" sentinel can't be mixed with passengers.</summary>
    public bool IsPassenger { get; private set; }

    /// <summary>True for fuel consist — needs dedicated fuel-blocked reporting path.</summary>
    public bool IsFuel { get; private set; }

    private FreightType() { }

    public static FreightType Create(
        Guid? organizationId,
        string name,
        bool canMix = true,
        bool isPassenger = false,
        bool isFuel = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        return new FreightType
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            CanMix = canMix,
            IsPassenger = isPassenger,
            IsFuel = isFuel,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Both values are stored as passed, so an empty string is kept rather than turned into null.
    /// </summary>
    public void SetClassification(string? nmraCode, string? description)
    {
        NmraCode = nmraCode;
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assign the RSP classification — docs/design/free_market_agents.md §6.2.
    /// <paramref name="rspCode"/> is the hierarchical leaf code (CC.SSS.VV).
    /// <paramref name="defaultProductionRole"/> is the per-tenant role override
    /// (optional); when null, the seat-fill workflow derives the role from the
    /// short-code lookup (<c>RspCode.ProductionRole</c>).
    /// </summary>
    public void SetRspClassification(string? rspCode, ProductionRole? defaultProductionRole)
    {
        // Blank input clears the code, but the role override below is still written.
        if (string.IsNullOrWhiteSpace(rspCode))
        {
            RspCode = null;
        }
        else
        {
            // Validate format so the column is well-formed; leaf level only per §6.2.
            if (!RspCommodityCode.TryParse(rspCode, out var parsed)
                || !parsed!.IsLeaf)
                throw new ArgumentException("RspCode must be a leaf RSP commodity code (CC.SSS.VV).", nameof(rspCode));
            // The canonical form from the parser is stored rather than the raw input.
            RspCode = parsed.ToString();
        }
        // The role is set whether the code was set or cleared, so a role can exist without an
        // RspCode.
        DefaultProductionRole = defaultProductionRole;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All three flags are overwritten together, and nothing stops IsPassenger and IsFuel from both
    /// being true.
    /// </summary>
    public void SetFlags(bool canMix, bool isPassenger, bool isFuel)
    {
        CanMix = canMix;
        IsPassenger = isPassenger;
        IsFuel = isFuel;
        UpdatedAt = DateTime.UtcNow;
    }
}
