/*
 * Finds rolling stock records in one organization that may duplicate an item described by the
 * query. HandleAsync first narrows database rows with substring filters on reporting mark, road
 * number or road name. It then reads each candidate with its photo count and primary photo URL,
 * and scores each one in memory with CalculateConfidence. Candidates scoring 70 or more get a
 * readable reason from GenerateMatchReason and are returned best first, at most ten. Scoring and
 * reasons use the same comparison helpers, so a field that counts as exact in one also counts as
 * exact in the other.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class FindDuplicateRollingStockQueryHandler : IQueryHandler<FindDuplicateRollingStockQuery, List<DuplicateRollingStockDto>>
{
    private readonly IApplicationDbContext _context;

    public FindDuplicateRollingStockQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Manufacturer and scale only affect scoring, so a query that gives only those fields returns
    /// an empty list without reading the database.
    /// </summary>
    public async Task<List<DuplicateRollingStockDto>> HandleAsync(FindDuplicateRollingStockQuery query, CancellationToken cancellationToken)
    {
        // Get candidates that share ONE of the search parameters (reduces computational load)
        var hasReportingMark = !string.IsNullOrWhiteSpace(query.ReportingMark);
        var hasRoadNumber = !string.IsNullOrWhiteSpace(query.RoadNumber);
        var hasRoadName = !string.IsNullOrWhiteSpace(query.RoadName);

        if (!hasReportingMark && !hasRoadNumber && !hasRoadName)
            return new List<DuplicateRollingStockDto>();

        // Load candidate list with thumbnails
        var candidatesQuery = _context.RollingStocks
            .Where(r => r.OrganizationId == query.OrganizationId && r.DeletedAt == null);

        // When both mark and number are given, a row that shares either one qualifies. Road name
        // narrows the rows only when neither of the other two is given, but it is still scored for
        // every candidate.
        if (hasReportingMark && hasRoadNumber)
        {
            // The patterns are wrapped in %, so any row whose column contains the query text
            // qualifies. Null columns become empty strings, which never contain a non-empty
            // pattern.
            candidatesQuery = candidatesQuery.Where(r =>
                EF.Functions.Like(r.ReportingMark ?? "", $"%{query.ReportingMark}%") ||
                EF.Functions.Like(r.RoadNumber ?? "", $"%{query.RoadNumber}%"));
        }
        else if (hasReportingMark)
        {
            candidatesQuery = candidatesQuery.Where(r => EF.Functions.Like(r.ReportingMark ?? "", $"%{query.ReportingMark}%"));
        }
        else if (hasRoadNumber)
        {
            candidatesQuery = candidatesQuery.Where(r => EF.Functions.Like(r.RoadNumber ?? "", $"%{query.RoadNumber}%"));
        }
        else if (hasRoadName)
        {
            candidatesQuery = candidatesQuery.Where(r => EF.Functions.Like(r.RoadName ?? "", $"%{query.RoadName}%"));
        }

        // The photo count and thumbnail are read per row in the same query. ThumbnailUrl stays
        // null when the item has no primary photo.
        var candidates = await candidatesQuery
            .Select(r => new
            {
                r.Id,
                r.Name,
                r.ReportingMark,
                r.RoadNumber,
                r.RoadName,
                r.Scale,
                r.Manufacturer,
                r.ModelNumber,
                Type = r.Type.ToString(),
                Era = r.Era,
                Condition = r.Condition.ToString(),
                r.CurrentValue,
                r.PurchasePrice,
                r.PurchaseDate,
                r.CreatedAt,
                r.UpdatedAt,
                PhotoCount = _context.Photos.Count(p => p.EntityId == r.Id && p.EntityType == "RollingStock"),
                ThumbnailUrl = _context.Photos
                    .Where(p => p.EntityId == r.Id && p.EntityType == "RollingStock" && p.IsPrimary)
                    .Select(p => p.Url)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        var results = new List<DuplicateRollingStockDto>();

        foreach (var candidate in candidates)
        {
            // Calculate confidence percent
            var confidence = CalculateConfidence(query, candidate.ReportingMark, candidate.RoadNumber, candidate.RoadName, candidate.Manufacturer, candidate.Scale);

            // Example: exact mark (30), exact road number (25) and exact manufacturer (15) give 70
            // and are kept. Exact mark, digit-only number (20), same scale (10) and partial road
            // name (5) give 65 and are dropped.
            if (confidence >= 70)
            {
                var reason = GenerateMatchReason(query, candidate.ReportingMark, candidate.RoadNumber, candidate.RoadName, candidate.Manufacturer, candidate.Scale, confidence);

                results.Add(new DuplicateRollingStockDto
                {
                    Id = candidate.Id,
                    Name = candidate.Name,
                    ReportingMark = candidate.ReportingMark,
                    RoadNumber = candidate.RoadNumber,
                    RoadName = candidate.RoadName,
                    Scale = candidate.Scale,
                    Manufacturer = candidate.Manufacturer,
                    Model = candidate.ModelNumber,
                    Type = candidate.Type,
                    Era = candidate.Era,
                    Condition = candidate.Condition,
                    PhotoCount = candidate.PhotoCount,
                    ThumbnailUrl = candidate.ThumbnailUrl,
                    CurrentValue = candidate.CurrentValue,
                    PurchasePrice = candidate.PurchasePrice,
                    PurchaseDate = candidate.PurchaseDate,
                    CreatedAt = candidate.CreatedAt,
                    UpdatedAt = candidate.UpdatedAt ?? candidate.CreatedAt,
                    ConfidencePercent = confidence,
                    MatchReason = reason
                });
            }
        }

        // Ranking happens after the threshold filter, so the ten returned are the best of the
        // qualifying rows, with the newest record first when scores tie.
        return results
            .OrderByDescending(r => r.ConfidencePercent)
            .ThenByDescending(r => r.CreatedAt)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Each field scores at most one tier, and an exact match wins over a partial one. Possible
    /// points always sum to 100, so the percentage equals the points matched. Blank query fields
    /// add nothing, because every helper returns false on blank input.
    /// </summary>
    private int CalculateConfidence(FindDuplicateRollingStockQuery query, string? candidateReportingMark, string? candidateRoadNumber, string? candidateRoadName, string? candidateManufacturer, string? candidateScale)
    {
        int totalPointsMatched = 0;
        int totalPointsPossible = 0;

        // 1. Reporting Mark: 30 points
        totalPointsPossible += 30;
        if (IsExactMatch(query.ReportingMark, candidateReportingMark))
            totalPointsMatched += 30;
        else if (IsPartialMatch(query.ReportingMark, candidateReportingMark))
            totalPointsMatched += 15;

        // 2. Road Number: 25 points
        totalPointsPossible += 25;
        // Road number has no substring tier. Instead, its digits alone are compared, so "SP-4449"
        // and "4449" score 20.
        if (IsExactMatch(query.RoadNumber, candidateRoadNumber))
            totalPointsMatched += 25;
        else if (IsNumericMatch(query.RoadNumber, candidateRoadNumber))
            totalPointsMatched += 20;

        // 3. Manufacturer: 15 points
        totalPointsPossible += 15;
        if (IsExactMatch(query.Manufacturer, candidateManufacturer))
            totalPointsMatched += 15;
        else if (IsPartialMatch(query.Manufacturer, candidateManufacturer))
            totalPointsMatched += 8;

        // 4. Scale: 10 points
        totalPointsPossible += 10;
        // Scale counts only on an exact, case-insensitive match.
        if (IsExactMatch(query.Scale, candidateScale))
            totalPointsMatched += 10;

        // 5. Road Name: 10 points
        totalPointsPossible += 10;
        if (IsExactMatch(query.RoadName, candidateRoadName))
            totalPointsMatched += 10;
        else if (IsPartialMatch(query.RoadName, candidateRoadName))
            totalPointsMatched += 5;

        totalPointsPossible += 10;

        if (totalPointsPossible <= 0) return 0;

        return (int)(((double)totalPointsMatched / totalPointsPossible) * 100);
    }

    /// <summary>
    /// Only exact matches and road-number digit matches are named. Partial matches on mark,
    /// manufacturer or road name raise the score but never appear in the text.
    /// </summary>
    private string GenerateMatchReason(FindDuplicateRollingStockQuery query, string? candidateReportingMark, string? candidateRoadNumber, string? candidateRoadName, string? candidateManufacturer, string? candidateScale, int confidence)
    {
        var matches = new List<string>();

        if (IsExactMatch(query.ReportingMark, candidateReportingMark))
            matches.Add("exact reporting mark");

        if (IsExactMatch(query.RoadNumber, candidateRoadNumber))
            matches.Add("exact road number");
        else if (IsNumericMatch(query.RoadNumber, candidateRoadNumber))
            matches.Add("matching road number digits");

        if (IsExactMatch(query.RoadName, candidateRoadName))
            matches.Add("same road name");

        if (IsExactMatch(query.Manufacturer, candidateManufacturer))
            matches.Add("same manufacturer");

        if (IsExactMatch(query.Scale, candidateScale))
            matches.Add("same scale");

        if (matches.Count == 0) return "Partial field matches";
        // Only the first phrase is capitalized, for example "Exact road number, same scale".
        return string.Join(", ", matches.Select((r, i) => i == 0 ? char.ToUpper(r[0]) + r.Substring(1) : r));
    }

    /// <summary>
    /// Both values are trimmed and compared ordinally, ignoring case, so " atsf" equals "ATSF". A
    /// blank value on either side never matches.
    /// </summary>
    private bool IsExactMatch(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Containment is checked in both directions after trimming, so "Athearn" matches "athearn
    /// Genesis" whichever side is longer.
    /// </summary>
    private bool IsPartialMatch(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var normalizedA = a.Trim();
        var normalizedB = b.Trim();
        return normalizedA.Contains(normalizedB, StringComparison.OrdinalIgnoreCase) ||
               normalizedB.Contains(normalizedA, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every non-digit is dropped before comparing, so "UP 1234" and "#1234" match. Values with no
    /// digits, such as "ABC", never match, even against each other.
    /// </summary>
    private bool IsNumericMatch(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var digitsA = new string(a.Where(char.IsDigit).ToArray());
        var digitsB = new string(b.Where(char.IsDigit).ToArray());
        return !string.IsNullOrEmpty(digitsA) && !string.IsNullOrEmpty(digitsB) && digitsA == digitsB;
    }
}
