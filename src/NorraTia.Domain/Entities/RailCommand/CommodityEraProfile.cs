/*
 * Records, for one leaf RSP commodity code and one era, which car type carries it and in what load
 * form. Create checks the code and the car type and then stores the code in its parsed, canonical
 * text form.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// The car type and load form for an RSP commodity at one era.
///
/// Platform-global.
/// </summary>
public class CommodityEraProfile : BaseEntity
{
    public string RspCode { get; private set; } = string.Empty;
    public RailroadEra Era { get; private set; }

    /// <summary>The car type preferred for this commodity in this era.</summary>
    public string PreferredCarTypeCode { get; private set; } = string.Empty;

    /// <summary>How the commodity travels.</summary>
    public string? LoadForm { get; private set; }

    public bool IsAvailable { get; private set; } = true;

    private CommodityEraProfile() { }

    public static CommodityEraProfile Create(
        string rspCode,
        RailroadEra era,
        string preferredCarTypeCode,
        string? loadForm = null,
        bool isAvailable = true)
    {
        // Category-level or other non-leaf codes are rejected, so only full CC.SSS.VV codes are
        // stored.
        if (!RspCommodityCode.TryParse(rspCode, out var parsed) || !parsed.IsLeaf)
            throw new ArgumentException("RspCode must be a leaf RSP commodity code (CC.SSS.VV).", nameof(rspCode));
        if (string.IsNullOrWhiteSpace(preferredCarTypeCode))
            throw new ArgumentException("PreferredCarTypeCode is required.", nameof(preferredCarTypeCode));

        // RspCode is rewritten from the parsed value, so equal codes are stored as the same text.
        // A blank LoadForm becomes null.
        return new CommodityEraProfile
        {
            RspCode = parsed.ToString(),
            Era = era,
            PreferredCarTypeCode = preferredCarTypeCode.Trim(),
            LoadForm = string.IsNullOrWhiteSpace(loadForm) ? null : loadForm.Trim(),
            IsAvailable = isAvailable,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
