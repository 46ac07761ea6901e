using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Two-party $-ledger for shared-corridor traffic.
/// OrganizationAId is the canonical lexicographically-smaller Guid of the pair
/// (ordinal compare on <see cref="Guid.ToString()"/> default lowercased dashed-32-hex);
/// queries match the unordered pair per (A, B) or (B, A).
/// The account carries the running balance + last-settlement timestamp.
/// </summary>
public class InterchangeAccount : BaseEntity
{
    /// <summary>FK to Organization (canonical lexicographically-smaller half of the pair).</summary>
    public Guid OrganizationAId { get; private set; }

    /// <summary>FK to Organization (canonical lexicographically-larger half of the pair).</summary>
    public Guid OrganizationBId { get; private set; }

    /// <summary>
    /// Running $-balance in micro-cents (signed). Positive = OrgA owes OrgB; negative = OrgB owes OrgA.
    /// </summary>
    public long NetBalanceMicroCents { get; private set; }

    /// <summary>UTC instant of the most-recent settlement.</summary>
    public DateTime? LastSettledAt { get; private set; }

    /// <summary>UTC instant the pair was established (separate from row CreatedAt for retroactive backfill).</summary>
    public DateTime EstablishedAt { get; private set; }

    /// <summary>
    /// The balance sign is relative to the canonical A/B order, so callers must pass party ids
    /// rather than positions.
    /// </summary>
    private InterchangeAccount() { }

    /// <summary>
    /// Create a new interchange account. The factory asserts the pair is non-equal and normalises it
    /// to (smallerGuid, largerGuid) per ordinal compare on <see cref="Guid.ToString()"/>.
    /// </summary>
    public static InterchangeAccount Create(
        Guid firstOrganizationId,
        Guid secondOrganizationId,
        long initialBalanceMicroCents = 0L,
        DateTime? establishedAt = null,
        string? createdBy = null)
    {
        // Distinct, non-empty ids are required, because a party cannot hold an account with
        // itself.
        if (firstOrganizationId == Guid.Empty)
            throw new ArgumentException("FirstOrganizationId is required", nameof(firstOrganizationId));
        if (secondOrganizationId == Guid.Empty)
            throw new ArgumentException("SecondOrganizationId is required", nameof(secondOrganizationId));
        if (firstOrganizationId == secondOrganizationId)
            throw new ArgumentException("Interchange account requires two distinct organizations", nameof(secondOrganizationId));

        // Ordering by string form keeps (x, y) and (y, x) on the same stored pair, so the pair
        // maps to one row.
        var (lo, hi) = CanonicalOrder(firstOrganizationId, secondOrganizationId);
        var effectiveEstablishedAt = establishedAt ?? DateTime.UtcNow;
        if (effectiveEstablishedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("EstablishedAt cannot be more than 5 minutes in the future", nameof(establishedAt));

        // The initial balance may be negative; it follows the same sign convention as later
        // settlements.
        return new InterchangeAccount
        {
            OrganizationAId = lo,
            OrganizationBId = hi,
            NetBalanceMicroCents = lo == firstOrganizationId ? initialBalanceMicroCents : -initialBalanceMicroCents,
            EstablishedAt = effectiveEstablishedAt,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Apply settlement to the account; the positive <paramref name="amountMicroCents"/> is credited
    /// to <paramref name="creditingOrganizationId"/>, which must be one of the two parties.
    /// </summary>
    public void ApplySettlement(Guid creditingOrganizationId, long amountMicroCents)
    {
        // The amount must be positive; direction comes from which party is credited, not from the
        // sign of the amount.
        if (amountMicroCents <= 0)
            throw new ArgumentException("Settlement amount must be positive", nameof(amountMicroCents));
        if (creditingOrganizationId != OrganizationAId && creditingOrganizationId != OrganizationBId)
            throw new ArgumentException("CreditingOrganizationId must be one of the account's two parties", nameof(creditingOrganizationId));

        // Crediting A lowers what A owes B; crediting B raises it. Example: a balance of 500 with
        // A credited 200 becomes 300.
        if (creditingOrganizationId == OrganizationAId)
            NetBalanceMicroCents -= amountMicroCents;
        else
            NetBalanceMicroCents += amountMicroCents;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Mark the account as settled; resets balance to zero and stamps last-settled-at.</summary>
    public void Settle(DateTime? settledAt = null)
    {
        var effectiveSettledAt = settledAt ?? DateTime.UtcNow;
        if (effectiveSettledAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("SettledAt cannot be more than 5 minutes in the future", nameof(settledAt));
        // The balance is zeroed regardless of its size or sign; a settled-at time earlier than the
        // previous one is still accepted.
        NetBalanceMicroCents = 0L;
        LastSettledAt = effectiveSettledAt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true when <see cref="NetBalanceMicroCents"/> magnitude exceeds
    /// <paramref name="thresholdMicroCents"/>.
    /// </summary>
    public bool ExceedsClearingThreshold(long thresholdMicroCents)
    {
        if (thresholdMicroCents < 0)
            throw new ArgumentException("Threshold cannot be negative", nameof(thresholdMicroCents));
        // Strictly greater: a balance exactly equal to the threshold does not count as exceeding
        // it.
        return Math.Abs(NetBalanceMicroCents) > thresholdMicroCents;
    }

    /// <summary>
    /// Returns the lexicographically-canonical (smaller, larger) ordering of two organization Guids
    /// per ordinal compare on <see cref="Guid.ToString()"/> default lowercased dashed-32-hex form.
    /// </summary>
    public static (Guid Lo, Guid Hi) CanonicalOrder(Guid first, Guid second)
    {
        // The comparison uses the lowercase dashed string form, which orders differently from
        // Guid.CompareTo, so lookups must use this same method.
        var firstDashed = first.ToString();
        var secondDashed = second.ToString();
        // Equal inputs return (second, first); Create rejects equal ids before this point.
        return string.CompareOrdinal(firstDashed, secondDashed) < 0
            ? (first, second)
            : (second, first);
    }
}
