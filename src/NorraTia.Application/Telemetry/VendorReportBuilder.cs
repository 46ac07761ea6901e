using System.Globalization;
using System.Text;

namespace NorraTia.Application.Telemetry;

/// <summary>
/// Builds a vendor royalty report — CSV only in v1.
/// Pure and deterministic for a fixed Input: months are emitted in ordinal
/// order and named rows by tenant name then month, with no clock or random
/// reads, so the same Input always yields byte-identical bytes. No DB, no IO.
/// </summary>
public static class VendorReportBuilder
{
    public const string TenantCountOnly = "tenant-count-only";
    public const string AnonymizedVolume = "anonymized-volume";
    public const string PlanPriceAndRoyalty = "plan-price-and-royalty";
    public const string NamedDetail = "named-detail";

    public static Content Build(Input input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A rate of zero is allowed and gives zero royalty. There is no upper bound on the rate.
        if (input.RatePercent < 0m)
            throw new ArgumentOutOfRangeException(nameof(input), "RatePercent must be >= 0");

        // The summary is built from billable rows only and is returned with every disclosure
        // level, even when the CSV itself shows less.
        var summary = Summarize(input.Rows.Where(r => r.Billable).ToList(), input.RatePercent);

        var csv = input.DisclosureLevel switch
        {
            TenantCountOnly => BuildTenantCountOnly(input, summary),
            AnonymizedVolume => BuildAnonymizedVolume(input),
            PlanPriceAndRoyalty => BuildPlanPriceAndRoyalty(input),
            NamedDetail => BuildNamedDetail(input),
            _ => throw new ArgumentException($"Unknown disclosure level '{input.DisclosureLevel}'", nameof(input)),
        };
        return new Content(Encoding.UTF8.GetBytes(csv), "text/csv", summary);
    }

    // Distinct billable tenants = tenants that were configured or actively
    // used in at least one month of the period (so a tenant in two months is
    // one), and royalty is strictly a function of the billable rows summed.
    private static Summary Summarize(IReadOnlyList<TenantRow> billable, decimal ratePercent)
    {
        // A tenant that is billable in several months counts once here, while BillableTenantMonths
        // counts each such row.
        var distinctTenants = billable.Select(r => r.TenantId).Distinct().Count();
        // Prices are widened to long before summing, so many tenant-months at a high int price
        // cannot overflow Int32.
        var royaltyBasis = billable.Sum(r => (long)r.PlanPriceCents);
        // The cents basis is multiplied by the rate before a single rounding. Example: 1999 cents
        // at 12.5% gives 249.875, which rounds to 250. A midpoint such as 0.5 always moves away
        // from zero and never to the even neighbour.
        var royalty = (long)decimal.Round(royaltyBasis * ratePercent / 100m, MidpointRounding.AwayFromZero);

        return new Summary(
            DistinctBillableTenants: distinctTenants,
            BillableTenantMonths: billable.Count,
            TotalMessages: billable.Sum(r => r.TotalMessages),
            TotalMinutes: billable.Sum(r => (long)r.TotalMinutes),
            RoyaltyBasisCents: royaltyBasis,
            RoyaltyCents: royalty);
    }

    // Deliberately leaks NO monetary or named data — vendor-safe summary only.
    private static string BuildTenantCountOnly(Input input, Summary s)
    {
        var sb = NewCsv();
        sb.Append("Vendor,Driver,Period,DistinctTenantsConfiguredOrUsed\n");
        sb.Append(Field(input.VendorName)).Append(',')
          .Append(Field(input.DriverId)).Append(',')
          .Append(Field(input.PeriodLabel)).Append(',')
          .Append(s.DistinctBillableTenants).Append('\n');
        return sb.ToString();
    }

    private static string BuildAnonymizedVolume(Input input)
    {
        var sb = NewCsv();
        sb.Append("Vendor,Driver,Period,Month,BillableTenants,TenantMonths,Messages,ConnectedMinutes\n");
        // Months that have no billable tenants still get a row, with zeros, because the grouping
        // runs over all rows before the filter. A month that appears in no input row gets no line
        // at all.
        foreach (var m in GroupByMonth(input.Rows))
        {
            var billable = m.Where(r => r.Billable).ToList();
            sb.Append(Field(input.VendorName)).Append(',')
              .Append(Field(input.DriverId)).Append(',')
              .Append(Field(input.PeriodLabel)).Append(',')
              .Append(Field(m.Key)).Append(',')
              .Append(billable.Select(r => r.TenantId).Distinct().Count()).Append(',')
              .Append(billable.Count).Append(',')
              .Append(billable.Sum(r => r.TotalMessages)).Append(',')
              .Append(billable.Sum(r => (long)r.TotalMinutes)).Append('\n');
        }
        return sb.ToString();
    }

    private static string BuildPlanPriceAndRoyalty(Input input)
    {
        var sb = NewCsv();
        sb.Append("Vendor,Driver,Period,Month,BillableTenants,TenantMonths,Messages,ConnectedMinutes,RoyaltyBasisCents,RatePercent,RoyaltyCents\n");
        foreach (var m in GroupByMonth(input.Rows))
        {
            var billable = m.Where(r => r.Billable).ToList();
            var basis = billable.Sum(r => (long)r.PlanPriceCents);
            // Rounding per month, not on the period total, so the monthly RoyaltyCents can sum to
            // a few cents away from Summary.RoyaltyCents. Example: three months each with basis
            // 150 at 1% give 2 each (1.5 rounds away from zero), 6 in all, while the period basis
            // 450 gives 5 (4.5 rounds to 5).
            var royalty = (long)decimal.Round(basis * input.RatePercent / 100m, MidpointRounding.AwayFromZero);
            sb.Append(Field(input.VendorName)).Append(',')
              .Append(Field(input.DriverId)).Append(',')
              .Append(Field(input.PeriodLabel)).Append(',')
              .Append(Field(m.Key)).Append(',')
              .Append(billable.Select(r => r.TenantId).Distinct().Count()).Append(',')
              .Append(billable.Count).Append(',')
              .Append(billable.Sum(r => r.TotalMessages)).Append(',')
              .Append(billable.Sum(r => (long)r.TotalMinutes)).Append(',')
              .Append(basis).Append(',')
              .Append(input.RatePercent.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(royalty).Append('\n');
        }
        return sb.ToString();
    }

    // Discloses everything (names, per-tenant flags, per-tenant price), so the
    // contract must limit who sees it. Non-billable rows carry zero royalty.
    private static string BuildNamedDetail(Input input)
    {
        var sb = NewCsv();
        sb.Append("Vendor,Driver,Period,Tenant,Month,Configured,Used,Messages,ConnectedMinutes,PlanPriceCents,RatePercent,RoyaltyCents\n");
        // Ordinal ordering makes the output independent of the current culture. Rows that share a
        // name and month stay in input order because OrderBy is stable.
        foreach (var r in input.Rows.OrderBy(r => r.TenantName, StringComparer.Ordinal)
                                    .ThenBy(r => r.YearMonth, StringComparer.Ordinal))
        {
            // Each tenant-month is rounded on its own price, so these cells need not add up to the
            // monthly or summary royalty. A non-billable row shows its price but gets a royalty of
            // 0.
            var rowRoyalty = r.Billable
                ? (long)decimal.Round(r.PlanPriceCents * input.RatePercent / 100m, MidpointRounding.AwayFromZero)
                : 0L;
            sb.Append(Field(input.VendorName)).Append(',')
              .Append(Field(input.DriverId)).Append(',')
              .Append(Field(input.PeriodLabel)).Append(',')
              .Append(Field(r.TenantName)).Append(',')
              .Append(Field(r.YearMonth)).Append(',')
              .Append(r.WasConfigured).Append(',')
              .Append(r.WasUsed).Append(',')
              .Append(r.TotalMessages).Append(',')
              .Append(r.TotalMinutes).Append(',')
              .Append(r.PlanPriceCents).Append(',')
              .Append(input.RatePercent.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(rowRoyalty).Append('\n');
        }
        return sb.ToString();
    }

    private static IEnumerable<IGrouping<string, TenantRow>> GroupByMonth(
        IEnumerable<TenantRow> rows)
        => rows.GroupBy(r => r.YearMonth).OrderBy(g => g.Key, StringComparer.Ordinal);

    private static StringBuilder NewCsv() => new();

    // Quotes a CSV field only when it contains a comma, quote, or newline
    // (doubling embedded quotes). Fields here are otherwise plain.
    private static string Field(string value)
        => value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    public sealed record TenantRow(
        Guid TenantId,
        string TenantName,
        string YearMonth,
        bool WasConfigured,
        bool WasUsed,
        long TotalMessages,
        int TotalMinutes,
        int PlanPriceCents)
    {
        // Billable in a month = configured OR actually used; a configured-but-idle
        // tenant counts.
        public bool Billable => WasConfigured || WasUsed;
    }

    public sealed record Input(
        string VendorName,
        string DriverId,
        string DisclosureLevel,
        string PeriodLabel,
        decimal RatePercent,
        IReadOnlyList<TenantRow> Rows);

    public sealed record Summary(
        int DistinctBillableTenants,
        int BillableTenantMonths,
        long TotalMessages,
        long TotalMinutes,
        long RoyaltyBasisCents,
        long RoyaltyCents);

    public sealed record Content(byte[] CanonicalBytes, string ContentType, Summary Summary);
}
