/*
 * Imports wishlist items for an organization from CSV text. The content is split into non-empty
 * lines, the first line is read as a header that maps normalized column names to positions, and
 * each later line becomes one WishlistItem added to the context. Whole-file problems (empty
 * content, no data row, no Name column) still return a successful Result whose payload has Success
 * false, so callers must check the payload. Row failures are recorded and counted as skipped
 * without stopping the loop, and one SaveChangesAsync at the end persists all added rows together.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using System.Text;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to import wishlist items from CSV content.
/// Supports spreadsheet-based bulk import.
/// </summary>
public class ImportWishlistFromCsvCommand : ICommand<Result<ImportWishlistFromCsvResult>>
{
    public Guid OrganizationId { get; set; }
    public string CsvContent { get; set; } = string.Empty;
}

/// <summary>
/// Result of CSV import operation.
/// </summary>
public class ImportWishlistFromCsvResult
{
    /// <summary>
    /// Set false only by whole-file validation; it stays true even when every data row is skipped.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Counts data lines after blank lines are dropped; once the loop finishes, ImportedCount plus
    /// SkippedCount equals this value.
    /// </summary>
    public int TotalRows { get; set; }
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
    /// <summary>
    /// Row messages use the index into the filtered line array, where the header is 0, so "Row 1"
    /// is the first non-empty data line.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<Guid> CreatedItemIds { get; set; } = new();
}

/// <summary>
/// Handler that processes CSV import for wishlist items.
/// Expected CSV format:
/// Name,Description,Manufacturer,ModelNumber,Scale,Priority,Notes,ExternalLink,EstimatedPrice
/// </summary>
public class ImportWishlistFromCsvCommandHandler : ICommandHandler<ImportWishlistFromCsvCommand, Result<ImportWishlistFromCsvResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ImportWishlistFromCsvCommandHandler> _logger;

    public ImportWishlistFromCsvCommandHandler(
        IApplicationDbContext context,
        ILogger<ImportWishlistFromCsvCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ImportWishlistFromCsvResult>> HandleAsync(
        ImportWishlistFromCsvCommand command,
        CancellationToken cancellationToken = default)
    {
        var result = new ImportWishlistFromCsvResult
        {
            Success = true,
            Errors = new List<string>(),
            CreatedItemIds = new List<Guid>()
        };

        if (string.IsNullOrWhiteSpace(command.CsvContent))
        {
            result.Success = false;
            result.Errors.Add("CSV content is empty");
            return Result<ImportWishlistFromCsvResult>.Success(result);
        }

        // Splitting on both CR and LF and dropping empty entries handles CRLF, LF and blank lines
        // alike, which is why row numbers in messages can differ from the file's physical line
        // numbers.
        var lines = command.CsvContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // A header-only file is rejected before any row is processed.
        if (lines.Length < 2)
        {
            result.Success = false;
            result.Errors.Add("CSV must have a header row and at least one data row");
            return Result<ImportWishlistFromCsvResult>.Success(result);
        }

        // Parse header to find column indices
        var header = ParseCsvLine(lines[0]);
        var columnMap = CreateColumnMap(header);

        // Only Name is required; any other column may be absent, and GetValue then returns an
        // empty string for it.
        if (!columnMap.ContainsKey("name"))
        {
            result.Success = false;
            result.Errors.Add("CSV must contain a 'Name' column");
            return Result<ImportWishlistFromCsvResult>.Success(result);
        }

        result.TotalRows = lines.Length - 1;

        // Starts at 1 to skip the header line.
        for (int i = 1; i < lines.Length; i++)
        {
            try
            {
                var values = ParseCsvLine(lines[i]);

                // Checks the first field, whichever column it is, so a row with a blank first
                // column is skipped even when Name sits in another column.
                if (values.Length == 0 || string.IsNullOrWhiteSpace(values[0]))
                {
                    result.SkippedCount++;
                    result.Errors.Add($"Row {i}: Empty row skipped");
                    continue;
                }

                var name = GetValue(values, columnMap, "name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    result.SkippedCount++;
                    result.Errors.Add($"Row {i}: Name is required");
                    continue;
                }

                var priorityStr = GetValue(values, columnMap, "priority");
                // A blank priority becomes Medium.
                var priority = ParsePriority(priorityStr);

                var estimatedPrice = ParseDecimal(GetValue(values, columnMap, "estimatedprice"));

                // The name is passed to Create and again to UpdateDetails, because UpdateDetails
                // takes the full set of detail fields.
                var wishlistItem = WishlistItem.Create(
                    command.OrganizationId,
                    name,
                    priority
                );

                wishlistItem.UpdateDetails(
                    name,
                    GetValue(values, columnMap, "description"),
                    GetValue(values, columnMap, "manufacturer"),
                    GetValue(values, columnMap, "modelnumber"),
                    GetValue(values, columnMap, "scale"),
                    estimatedPrice
                );

                var notes = GetValue(values, columnMap, "notes");
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    wishlistItem.UpdateNotes(notes);
                }

                var externalLink = GetValue(values, columnMap, "externallink");
                if (!string.IsNullOrWhiteSpace(externalLink))
                {
                    wishlistItem.AddExternalLink(externalLink);
                }

                // AddAsync only tracks the item; nothing is written until SaveChangesAsync. If
                // Create or any update call throws, the item never reaches the context.
                await _context.WishlistItems.AddAsync(wishlistItem, cancellationToken);

                result.CreatedItemIds.Add(wishlistItem.Id);
                result.ImportedCount++;
            }
            catch (Exception ex)
            {
                // Any exception thrown while handling the row turns it into a skipped row with the
                // exception message, and the loop continues with the next line.
                _logger.LogWarning(ex, "Error importing row {RowNumber}", i);
                result.SkippedCount++;
                result.Errors.Add($"Row {i}: {ex.Message}");
            }
        }

        // Runs even when every row was skipped; an exception here is not caught and reaches the
        // caller instead of being listed in Errors.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "CSV import completed: {Imported} imported, {Skipped} skipped of {Total} total rows",
            result.ImportedCount, result.SkippedCount, result.TotalRows);

        return Result<ImportWishlistFromCsvResult>.Success(result);
    }

    /// <summary>
    /// Walks the line one character at a time: a quote toggles quoted mode, a doubled quote inside
    /// quotes adds one literal quote, and a comma ends a field only outside quotes. Each field is
    /// trimmed. Example: a,"b, c","say ""hi""" gives three fields: a, then b, c, then say "hi".
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var values = new List<string>();
        var inQuotes = false;
        var currentValue = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    currentValue.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                values.Add(currentValue.ToString().Trim());
                currentValue.Clear();
            }
            else
            {
                currentValue.Append(c);
            }
        }

        // The last field is added after the loop, so "a,b" gives two fields, a trailing comma
        // gives an extra empty field, and an empty line gives one empty field.
        values.Add(currentValue.ToString().Trim());
        return values.ToArray();
    }

    private static Dictionary<string, int> CreateColumnMap(string[] header)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Length; i++)
        {
            // Trims, lowercases and removes spaces, so "Estimated Price" maps to "estimatedprice";
            // when a header name is repeated, the later index wins.
            var columnName = header[i].Trim().ToLowerInvariant().Replace(" ", "");
            map[columnName] = i;
        }
        return map;
    }

    private static string GetValue(string[] values, Dictionary<string, int> columnMap, string columnName)
    {
        // A missing column, or a row shorter than the header, gives an empty string instead of
        // throwing; Trim('"') removes any quotes left around the value.
        if (columnMap.TryGetValue(columnName, out var index) && index < values.Length)
        {
            return values[index].Trim().Trim('"');
        }
        return string.Empty;
    }

    private static WishlistPriority ParsePriority(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return WishlistPriority.Medium;

        // Accepts words in any case or the digits 1 to 3; any other value falls back to Medium.
        return value.ToLowerInvariant() switch
        {
            "high" or "1" => WishlistPriority.High,
            "medium" or "2" => WishlistPriority.Medium,
            "low" or "3" => WishlistPriority.Low,
            _ => WishlistPriority.Medium
        };
    }

    private static decimal? ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Removes dollar signs and commas before parsing, so "$1,249.99" becomes "1249.99" and
        // parses as 1249.99 under the current culture; a value that still cannot be parsed gives
        // null.
        value = value.Replace("$", "").Replace(",", "").Trim();

        if (decimal.TryParse(value, out var result))
            return result;

        return null;
    }
}
