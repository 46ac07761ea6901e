using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A standards override. Stores a yard master's per-yard, per-session, or per-element deviation
/// from a system rule, grouped under a <see cref="RuleOverrideSession"/>.
/// </summary>
/// <remarks>
/// Scope rules (server enforcement):
/// • At most one geographic scope column may be non-NULL (layout / division / subdivision / district / cell).
/// • <see cref="ElementClass"/> is optional and must be one of <see cref="AllowedElementClasses"/> when set.
/// • <see cref="ElementInstanceId"/> targets a specific element instance.
/// • <see cref="EffectiveTo"/> must not precede <see cref="EffectiveFrom"/>.
/// </remarks>
public class RuleOverride : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid SystemRuleId { get; private set; }
	public Guid SessionId { get; private set; }
	public virtual RuleOverrideSession Session { get; private set; } = null!;

	public Guid? LayoutId { get; private set; }
	public Guid? DivisionId { get; private set; }
	public Guid? SubdivisionId { get; private set; }
	public Guid? DistrictId { get; private set; }
	public Guid? CellId { get; private set; }
	public Guid? ElementInstanceId { get; private set; }
	public string? ElementClass { get; private set; }

	public string? OverrideExpression { get; private set; }
	public bool IsDisabled { get; private set; }
	public DateOnly? EffectiveFrom { get; private set; }
	public DateOnly? EffectiveTo { get; private set; }
	public string? Description { get; private set; }

	private RuleOverride() { } // EF Core

	public static RuleOverride Create(
		Guid organizationId,
		Guid systemRuleId,
		Guid sessionId,
		string? overrideExpression,
		bool isDisabled,
		Guid? layoutId = null,
		Guid? divisionId = null,
		Guid? subdivisionId = null,
		Guid? districtId = null,
		Guid? cellId = null,
		Guid? elementInstanceId = null,
		string? elementClass = null,
		DateOnly? effectiveFrom = null,
		DateOnly? effectiveTo = null,
		string? description = null)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
		if (systemRuleId == Guid.Empty) throw new ArgumentException("SystemRule ID is required", nameof(systemRuleId));
		if (sessionId == Guid.Empty) throw new ArgumentException("Session ID is required", nameof(sessionId));

		// An enabled override with no expression would change nothing, so one of the two must be
		// given.
		if (!isDisabled && string.IsNullOrWhiteSpace(overrideExpression))
			throw new ArgumentException(
				"Override must either disable the rule or supply an override expression.",
				nameof(overrideExpression));

		// Counts only the five geographic columns; ElementInstanceId and ElementClass are separate
		// filters and may be combined with any one of them. Supplying none is allowed.
		var scopeCount =
			(layoutId.HasValue ? 1 : 0) +
			(divisionId.HasValue ? 1 : 0) +
			(subdivisionId.HasValue ? 1 : 0) +
			(districtId.HasValue ? 1 : 0) +
			(cellId.HasValue ? 1 : 0);
		if (scopeCount > 1)
			throw new ArgumentException(
				"At most one geographic scope may be supplied per override.",
				nameof(layoutId));

		// The set uses ordinal comparison, so "curve" or "Curve " is rejected; callers must pass
		// the exact casing.
		if (elementClass is not null && !AllowedElementClasses.Contains(elementClass))
			throw new ArgumentException(
				$"Element class '{elementClass}' is not a recognized value. " +
				$"Allowed: {string.Join(", ", AllowedElementClasses)}.",
				nameof(elementClass));

		// Only checked when both ends are set; an open end on either side is accepted. Equal dates
		// are valid, giving a single-day window.
		if (effectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < effectiveFrom.Value)
			throw new ArgumentException(
				"EffectiveTo must be on or after EffectiveFrom.",
				nameof(effectiveTo));

		return new RuleOverride
		{
			OrganizationId = organizationId,
			SystemRuleId = systemRuleId,
			SessionId = sessionId,
			LayoutId = layoutId,
			DivisionId = divisionId,
			SubdivisionId = subdivisionId,
			DistrictId = districtId,
			CellId = cellId,
			ElementInstanceId = elementInstanceId,
			ElementClass = elementClass,
			OverrideExpression = isDisabled ? null : overrideExpression,
			IsDisabled = isDisabled,
			EffectiveFrom = effectiveFrom,
			EffectiveTo = effectiveTo,
			Description = description,
			CreatedAt = DateTime.UtcNow,
		};
	}

	/// <summary>
	/// Reassigns this override to a different session — used when promoting a live
	/// session override to the OrgSystem persistent scope.
	/// </summary>
	public void PromoteToPersistent(Guid orgSystemSessionId)
	{
		if (orgSystemSessionId == Guid.Empty)
			throw new ArgumentException("OrgSystem session ID is required", nameof(orgSystemSessionId));

		SessionId = orgSystemSessionId;
		UpdatedAt = DateTime.UtcNow;
	}

	/// <summary>
	/// Scope, element filters and rule are fixed at creation; only the expression, disabled flag,
	/// dates and description can change. The same expression and date rules as Create apply.
	/// </summary>
	public void Update(
		string? overrideExpression,
		bool isDisabled,
		DateOnly? effectiveFrom,
		DateOnly? effectiveTo,
		string? description)
	{
		if (!isDisabled && string.IsNullOrWhiteSpace(overrideExpression))
			throw new ArgumentException(
				"Override must either disable the rule or supply an override expression.",
				nameof(overrideExpression));

		if (effectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < effectiveFrom.Value)
			throw new ArgumentException(
				"EffectiveTo must be on or after EffectiveFrom.",
				nameof(effectiveTo));

		// Mirrors Create: disabling clears any previous expression.
		OverrideExpression = isDisabled ? null : overrideExpression;
		IsDisabled = isDisabled;
		EffectiveFrom = effectiveFrom;
		EffectiveTo = effectiveTo;
		Description = description;
		UpdatedAt = DateTime.UtcNow;
	}

	/// <summary>
	/// Element classes an override may be filtered to.
	/// </summary>
	public static readonly IReadOnlySet<string> AllowedElementClasses = new HashSet<string>(StringComparer.Ordinal)
	{
		"Curve",
		"Yard",
		"Staging",
		"Industry",
		"Bridge",
		"Tunnel",
		"GradeCrossing",
		"Spur",
	};
}
