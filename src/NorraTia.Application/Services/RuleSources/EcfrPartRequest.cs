/*
 * Identifies a single eCFR part and the effective date to request it at.
 */
namespace NorraTia.Application.Services.RuleSources;

public sealed class EcfrPartRequest
{
    /// <summary>
    /// For example, title 49 with part " 217 " gives "ecfr:title-49:part-217".
    /// </summary>
    public string DocumentKey => $"ecfr:title-{TitleNumber}:part-{PartNumber.Trim()}";
    public int TitleNumber { get; set; } = 49;
    public string PartNumber { get; set; } = "217";
    public DateOnly EffectiveDate { get; set; } = new(2026, 4, 30);
}
