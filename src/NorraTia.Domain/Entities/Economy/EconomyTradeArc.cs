using System.Security.Cryptography;
using System.Text;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A directed trade arc between two EconomyNodes in one primary mode, with its capacity and
/// per-unit distance cost, stamped with the source that derived it.
/// </summary>
public class EconomyTradeArc : BaseEntity
{
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    public EconomyMode PrimaryMode { get; init; }
    public string SourceKey { get; init; } = string.Empty;
    public string SourceRecordId { get; init; } = string.Empty;

    /// <summary>
    /// The arc's identity; the Id is derived from it, so a re-run of the same source yields the
    /// same Id and the ingestion runner skips the stored row.
    /// </summary>
    public string ArcIdentityKey
    {
        get;
        init => (field, Id) = (value, new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value))));
    } = string.Empty;

    public decimal CapacityUnitsPerDay { get; init; }
    public int ElasticityThresholdMiles { get; init; }
    public decimal PerUnitDistanceCost { get; init; }
    public decimal Confidence { get; init; }
    public DateTime FreshnessUtc { get; init; }
    public string Status { get; init; } = string.Empty;
    public Uri? EvidenceUri { get; init; }
}
