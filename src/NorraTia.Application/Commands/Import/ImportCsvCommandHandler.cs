/*
 * Turns an uploaded CSV of rolling stock into import rows, validates them, checks them against the
 * organization's stored items, and then either returns a preview or writes the rows in one
 * transaction. HandleAsync drives the steps in a fixed order: read the text, pick a delimiter,
 * read the header, map columns to properties, parse each row with ParseRow, run ValidateItems and
 * then CheckDuplicates, and count outcomes. Each step reads and updates the same ImportCsvResult,
 * so later steps see the statuses and errors set by earlier ones. When PreviewOnly is false, an
 * ImportLog is added, PerformImport creates or merges entities, and the log is marked completed
 * and saved.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Import;

using RollingStock = NorraTia.Domain.Entities.RollingStock;

/// <summary>
/// Handles CSV import with preview and confirm flow.
/// </summary>
public class ImportCsvCommandHandler : ICommandHandler<ImportCsvCommand, Result<ImportCsvResult>>
{
    /// <summary>
    /// Used to query stored rolling stock, add new entities and the import log, run the transaction
    /// and save changes.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ImportCsvCommandHandler> _logger;

    // Column aliases mapping (normalized name -> property path)
    private static readonly Dictionary<string, string[]> ColumnAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Name"] = new[] { "name", "title", "description", "item", "item name", "item_name" },
        ["ReportingMark"] = new[] { "reportingmark", "reporting_mark", "reporting mark", "mark", "aar", "aar code" },
        ["RoadNumber"] = new[] { "roadnumber", "road_number", "road number", "number", "car number", "loco number", "locomotive number", "car_number", "loco_number" },
        ["RoadName"] = new[] { "roadname", "road_name", "road name", "railroad", "railway", "rr", "road" },
        ["Type"] = new[] { "type", "category", "class", "car type", "car_type", "rolling stock type", "rollingstock_type" },
        ["Scale"] = new[] { "scale", "gauge", "scale/gauge", "scalegauge", "scale_gauge" },
        ["Era"] = new[] { "era", "period", "time period", "epoch" },
        ["Manufacturer"] = new[] { "manufacturer", "mfg", "mfr", "maker", "brand", "made by", "producer" },
        ["ModelNumber"] = new[] { "modelnumber", "model_number", "model number", "model", "model #", "model#", "sku", "product number" },
        ["SerialNumber"] = new[] { "serialnumber", "serial_number", "serial number", "serial", "serial #", "serial#" },
        ["PurchasePrice"] = new[] { "purchaseprice", "purchase_price", "purchase price", "price", "cost", "paid", "amount paid", "bought for" },
        ["PurchaseDate"] = new[] { "purchasedate", "purchase_date", "purchase date", "date purchased", "bought date", "acquired", "acquired date", "date acquired" },
        ["PurchasedFrom"] = new[] { "purchasedfrom", "purchased_from", "purchased from", "seller", "vendor", "dealer", "store", "bought from" },
        ["CurrentValue"] = new[] { "currentvalue", "current_value", "current value", "value", "estimated value", "market value", "worth" },
        ["Condition"] = new[] { "condition", "state", "quality", "grade" },
        ["Location"] = new[] { "location", "storage", "stored", "where", "shelf", "box", "cabinet" },
        ["Notes"] = new[] { "notes", "note", "comments", "comment", "remarks", "description", "details" },
        ["DccAddress"] = new[] { "dccaddress", "dcc_address", "dcc address", "dcc", "address", "decoder address", "loco address" },
        ["DecoderType"] = new[] { "decodertype", "decoder_type", "decoder type", "decoder", "decoder model", "sound decoder" }
    };

    // Type mappings for parsing
    private static readonly Dictionary<string, RollingStockType> TypeMappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["locomotive"] = RollingStockType.Locomotive,
        ["loco"] = RollingStockType.Locomotive,
        ["engine"] = RollingStockType.Locomotive,
        ["diesel"] = RollingStockType.Diesel,
        ["diesel locomotive"] = RollingStockType.Diesel,
        ["steam"] = RollingStockType.Steam,
        ["steam locomotive"] = RollingStockType.Steam,
        ["electric"] = RollingStockType.Electric,
        ["electric locomotive"] = RollingStockType.Electric,
        ["trolley"] = RollingStockType.Trolley,
        ["streetcar"] = RollingStockType.Trolley,
        ["tram"] = RollingStockType.Trolley,
        ["freight"] = RollingStockType.Freight,
        ["freight car"] = RollingStockType.Freight,
        ["freightcar"] = RollingStockType.Freight,
        ["boxcar"] = RollingStockType.Freight,
        ["hopper"] = RollingStockType.Freight,
        ["tanker"] = RollingStockType.Freight,
        ["tank car"] = RollingStockType.Freight,
        ["flatcar"] = RollingStockType.Freight,
        ["gondola"] = RollingStockType.Freight,
        ["reefer"] = RollingStockType.Freight,
        ["passenger"] = RollingStockType.Passenger,
        ["passenger car"] = RollingStockType.Passenger,
        ["coach"] = RollingStockType.Passenger,
        ["sleeper"] = RollingStockType.Passenger,
        ["diner"] = RollingStockType.Passenger,
        ["observation"] = RollingStockType.Passenger,
        ["caboose"] = RollingStockType.Caboose,
        ["cab"] = RollingStockType.Caboose,
        ["mow"] = RollingStockType.Mow,
        ["maintenance"] = RollingStockType.Mow,
        ["maintenance of way"] = RollingStockType.Mow,
        ["work"] = RollingStockType.Mow,
        ["emu"] = RollingStockType.ElectricMultipleUnit,
        ["electric unit"] = RollingStockType.ElectricMultipleUnit,
        ["mu"] = RollingStockType.MultipleUnit,
        ["multiple unit"] = RollingStockType.MultipleUnit,
        ["dmu"] = RollingStockType.MultipleUnit,
        ["other"] = RollingStockType.Other
    };

    public ImportCsvCommandHandler(
        IApplicationDbContext context,
        ILogger<ImportCsvCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ImportCsvResult>> HandleAsync(
        ImportCsvCommand command,
        CancellationToken cancellationToken = default)
    {
        // One result object is filled in through every step and returned on every path, including
        // the empty-file and exception paths.
        var result = new ImportCsvResult();

        try
        {
            // The stream must also report Length, because FileInfo and the import log read it
            // after the text has been consumed.
            using var reader = new StreamReader(command.FileStream);
            var content = await reader.ReadToEndAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(content))
            {
                result.ErrorMessage = "The CSV file is empty.";
                // An empty file still returns a successful Result, so callers must check
                // ErrorMessage or Success on the payload rather than on the wrapper.
                return Result<ImportCsvResult>.Success(result);
            }

            // Detect delimiter if auto-detect is enabled
            var delimiter = command.Delimiter;
            // A comma means auto-detect, so a file that really uses commas goes through
            // DetectDelimiter as well, and DetectDelimiter returns a comma when no other separator
            // wins.
            if (command.Delimiter == ',')
            {
                delimiter = DetectDelimiter(content);
            }

            // Configure CSV reader
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = command.HasHeaderRow,
                Delimiter = delimiter.ToString(),
                MissingFieldFound = null, // Handle missing fields gracefully
                BadDataFound = null, // Handle bad data gracefully
                TrimOptions = TrimOptions.Trim
            };

            // Fields are trimmed and missing or malformed fields are tolerated instead of
            // throwing, so short rows yield empty values for their absent columns.
            using var csv = new CsvReader(new StringReader(content), config);

            // Read headers
            if (command.HasHeaderRow)
            {
                // The header row has to be read first, because ReadHeader uses the current record;
                // after it, HeaderRecord holds the column names used as mapping keys.
                await csv.ReadAsync();
                csv.ReadHeader();
                result.DetectedColumns = csv.HeaderRecord?.ToList() ?? new List<string>();
            }

            // Generate column mappings
            var mappings = command.ColumnMappings ?? GenerateColumnMappings(result.DetectedColumns);
            // Suggestions are built only for detected columns, so a caller-supplied mapping for a
            // column the file lacks gets no suggestion entry.
            result.ColumnMappingSuggestions = GenerateMappingSuggestions(result.DetectedColumns, mappings);

            // Parse rows
            var rowNumber = command.HasHeaderRow ? 1 : 0;
            // With a header, rowNumber starts at 1 and the first data row is numbered 2, which
            // matches its line in a spreadsheet; without a header the first data row is 1.
            while (await csv.ReadAsync())
            {
                rowNumber++;

                var item = ParseRow(csv, mappings, rowNumber, result);
                result.Items.Add(item);
            }

            // TotalRows counts only data rows, never the header.
            result.TotalRows = result.Items.Count;
            result.FileInfo = new CsvFileInfo
            {
                FileName = command.FileName,
                FileSizeBytes = command.FileStream.Length,
                RowCount = result.TotalRows,
                ColumnCount = result.DetectedColumns.Count,
                DetectedDelimiter = delimiter,
                ParsedAt = DateTime.UtcNow
            };

            // Validate all items
            await ValidateItems(command, result, cancellationToken);

            // Check for duplicates
            await CheckDuplicates(command, result, cancellationToken);

            // Calculate summary counts
            result.CreateCount = result.Items.Count(i => i.Status == CsvItemStatus.Valid);
            // A duplicate counts as an update only under Update handling, because CheckDuplicates
            // has already moved Skip duplicates to Skipped and Error duplicates to HasErrors.
            result.UpdateCount = result.Items.Count(i => i.Status == CsvItemStatus.Duplicate && command.DuplicateHandling == DuplicateHandling.Update);
            result.SkipCount = result.Items.Count(i => i.Status == CsvItemStatus.Skipped ||
                (i.Status == CsvItemStatus.Duplicate && command.DuplicateHandling == DuplicateHandling.Skip));
            // These preview counts are what the caller sees when PreviewOnly is set; PerformImport
            // later overwrites CreateCount and UpdateCount with the numbers actually written.
            result.ErrorCount = result.Items.Count(i => i.Status == CsvItemStatus.HasErrors);

            _logger.LogInformation("CSV preview complete: {Total} rows, {Create} to create, {Update} to update, {Skip} to skip, {Errors} with errors",
                result.TotalRows, result.CreateCount, result.UpdateCount, result.SkipCount, result.ErrorCount);

            // If preview only, return results without saving
            if (command.PreviewOnly)
            {
                // A preview returns before any import log or entity is added, so nothing is
                // written to the database.
                result.Success = true;
                return Result<ImportCsvResult>.Success(result);
            }

            // Create import log
            var importLog = ImportLog.Create(
                command.OrganizationId, command.UserId, command.FileName,
                command.FileStream.Length, "CSV", command.DuplicateHandling.ToString());
            // The log is tracked by the same context, so the SaveChangesAsync inside
            // PerformImport's transaction also writes it, and the later save writes its completion
            // fields.
            _context.ImportLogs.Add(importLog);

            // Perform actual import
            await PerformImport(command, result, cancellationToken);

            // At most the first 100 validation errors are stored as JSON on the log, which keeps
            // its size bounded for large files.
            var errorDetails = result.ValidationErrors.Any()
                ? JsonSerializer.Serialize(result.ValidationErrors.Take(100))
                : null;

            importLog.MarkCompleted(
                result.Success, result.TotalRows, result.CreateCount, result.UpdateCount,
                result.SkipCount, result.ErrorCount, result.ErrorMessage, errorDetails);

            // This save persists the completion state written by MarkCompleted.
            await _context.SaveChangesAsync(cancellationToken);

            result.Success = true;
            return Result<ImportCsvResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Any failure, including a rollback inside PerformImport, ends here, and the import
            // log is not marked completed.
            _logger.LogError(ex, "Error importing CSV file {FileName}", command.FileName);
            result.ErrorMessage = $"Failed to import CSV: {ex.Message}";
            // The exception message is passed to the caller inside a successful Result, with
            // Success left false on the payload.
            return Result<ImportCsvResult>.Success(result);
        }
    }

    /// <summary>
    /// Counts each candidate separator in the first line only. On a tie the order of checks
    /// decides, so semicolon beats tab, tab beats pipe, and all of them beat comma: for "a;b,c"
    /// comma and semicolon both count 1, and ';' is returned. A first line with none of the four
    /// returns ','.
    /// </summary>
    private static char DetectDelimiter(string content)
    {
        var firstLine = content.Split('\n').FirstOrDefault() ?? "";

        var commaCount = firstLine.Count(c => c == ',');
        var semicolonCount = firstLine.Count(c => c == ';');
        var tabCount = firstLine.Count(c => c == '\t');
        var pipeCount = firstLine.Count(c => c == '|');

        var max = Math.Max(Math.Max(commaCount, semicolonCount), Math.Max(tabCount, pipeCount));

        if (max == semicolonCount && semicolonCount > 0) return ';';
        if (max == tabCount && tabCount > 0) return '\t';
        if (max == pipeCount && pipeCount > 0) return '|';

        return ',';
    }

    /// <summary>
    /// Maps each header, trimmed and lower-cased, to the first property in ColumnAliases whose
    /// alias list contains it exactly. For example "Car Number" becomes "car number" and maps to
    /// RoadNumber. Headers with no exact alias are left out and so are never read. "description" is
    /// listed under both Name and Notes, and the inner loop stops at whichever of the two it
    /// reaches first.
    /// </summary>
    private static Dictionary<string, string> GenerateColumnMappings(List<string> columns)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in columns)
        {
            var normalizedColumn = column.Trim().ToLowerInvariant();

            foreach (var (propertyName, aliases) in ColumnAliases)
            {
                if (aliases.Any(alias => alias.Equals(normalizedColumn, StringComparison.OrdinalIgnoreCase)))
                {
                    // The key is the original header text, because ParseRow reads fields from the
                    // reader by that name.
                    mappings[column] = propertyName;
                    break;
                }
            }
        }

        return mappings;
    }

    /// <summary>
    /// Describes each detected column for the caller, whether or not it was mapped, so a UI can
    /// offer manual mapping for the rest.
    /// </summary>
    private static Dictionary<string, CsvColumnMapping> GenerateMappingSuggestions(
        List<string> columns, Dictionary<string, string> mappings)
    {
        var suggestions = new Dictionary<string, CsvColumnMapping>();

        foreach (var column in columns)
        {
            var suggestion = new CsvColumnMapping
            {
                CsvColumn = column,
                IsMapped = mappings.ContainsKey(column),
                SuggestedProperty = mappings.TryGetValue(column, out var prop) ? prop : null
            };

            // Calculate confidence
            if (suggestion.IsMapped)
            {
                var normalizedColumn = column.Trim().ToLowerInvariant();
                // Confidence is set only for mapped columns. An exact match on the first alias
                // scores 100 and any other alias scores 80: "Item Name" normalizes to "item name",
                // maps to Name, and differs from "name", so it gets 80.
                if (ColumnAliases.TryGetValue(suggestion.SuggestedProperty!, out var aliases))
                {
                    // Higher confidence if it's the primary alias
                    suggestion.Confidence = aliases[0].Equals(normalizedColumn, StringComparison.OrdinalIgnoreCase) ? 100 : 80;
                }
            }

            // Check if it's required
            suggestion.IsRequired = suggestion.SuggestedProperty == "Name";

            // Columns are keyed by their original header text, so two headers that differ only in
            // case get separate entries.
            suggestions[column] = suggestion;
        }

        return suggestions;
    }

    /// <summary>
    /// Fills one CsvImportItem from the current record by walking the column mappings. Blank values
    /// are skipped, so an unset property stays at its default. A value that throws while being
    /// parsed adds a Warning for that cell, and the row continues with the remaining columns.
    /// </summary>
    private CsvImportItem ParseRow(
        CsvReader csv,
        Dictionary<string, string> mappings,
        int rowNumber,
        ImportCsvResult result)
    {
        var item = new CsvImportItem
        {
            RowNumber = rowNumber
        };

        // If two columns map to the same property, the later column in enumeration order
        // overwrites the earlier value when both are non-blank.
        foreach (var (columnName, propertyName) in mappings)
        {
            try
            {
                var value = GetFieldValue(csv, columnName);
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                switch (propertyName)
                {
                    case "Name":
                        item.Name = value;
                        break;
                    case "ReportingMark":
                        item.ReportingMark = value;
                        break;
                    case "RoadNumber":
                        item.RoadNumber = value;
                        break;
                    case "RoadName":
                        item.RoadName = value;
                        break;
                    case "Type":
                        // The raw text is kept next to the parsed enum, so a value that fell back
                        // to Other can still be shown.
                        item.TypeRaw = value;
                        item.Type = ParseType(value);
                        break;
                    case "Scale":
                        item.Scale = value;
                        break;
                    case "Era":
                        item.Era = value;
                        break;
                    case "Manufacturer":
                        item.Manufacturer = value;
                        break;
                    case "ModelNumber":
                        item.ModelNumber = value;
                        break;
                    case "SerialNumber":
                        item.SerialNumber = value;
                        break;
                    case "PurchasePrice":
                        // An unparseable price becomes null without any warning, because
                        // ParseDecimal returns null instead of throwing.
                        item.PurchasePrice = ParseDecimal(value);
                        break;
                    case "PurchaseDate":
                        item.PurchaseDate = ParseDate(value);
                        break;
                    case "PurchasedFrom":
                        item.PurchasedFrom = value;
                        break;
                    case "CurrentValue":
                        item.CurrentValue = ParseDecimal(value);
                        break;
                    case "Condition":
                        item.Condition = value;
                        break;
                    case "Location":
                        item.Location = value;
                        break;
                    case "Notes":
                        item.Notes = value;
                        break;
                    case "DccAddress":
                        item.DccAddress = value;
                        break;
                    case "DecoderType":
                        item.DecoderType = value;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The raw value is read again so the warning shows exactly what the cell held.
                result.ValidationErrors.Add(new CsvValidationError
                {
                    RowNumber = rowNumber,
                    ColumnName = columnName,
                    FieldName = propertyName,
                    Value = GetFieldValue(csv, columnName),
                    Message = $"Failed to parse value: {ex.Message}",
                    Severity = CsvValidationSeverity.Warning
                });
            }
        }

        return item;
    }

    /// <summary>
    /// Any exception from the reader, such as an unknown column name, becomes null, and ParseRow
    /// then treats the cell as blank.
    /// </summary>
    private static string? GetFieldValue(CsvReader csv, string columnName)
    {
        try
        {
            return csv.GetField(columnName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// First tries an exact case-insensitive key, then returns the first key that appears anywhere
    /// inside the text. "Wood Caboose" has no exact key but contains "caboose" and "cab", both of
    /// which map to Caboose. Short keys such as "mu", "cab" or "work" can also match inside longer
    /// words. Text matching nothing becomes Other.
    /// </summary>
    private static RollingStockType ParseType(string value)
    {
        if (TypeMappings.TryGetValue(value.Trim(), out var type))
            return type;

        // Try to match partial
        foreach (var (key, t) in TypeMappings)
        {
            if (value.Contains(key, StringComparison.OrdinalIgnoreCase))
                return t;
        }

        return RollingStockType.Other;
    }

    /// <summary>
    /// Keeps only digits, dots and minus signs before parsing, so "$1,234.50" becomes "1234.50" and
    /// then 1234.50. A value that has no digits left, or that keeps a minus in the middle such as
    /// "12-3", returns null.
    /// </summary>
    private static decimal? ParseDecimal(string value)
    {
        // Remove currency symbols and commas
        var cleaned = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());

        if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            return result;

        return null;
    }

    /// <summary>
    /// Exact formats are tried in order, so an ambiguous "03/04/2020" matches MM/dd/yyyy first and
    /// is read as March 4. Day-first formats are reached only when month-first fails, as with
    /// "25/12/2020".
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        // Try various formats
        var formats = new[]
        {
            "yyyy-MM-dd",
            "MM/dd/yyyy",
            "dd/MM/yyyy",
            "M/d/yyyy",
            "d/M/yyyy",
            "yyyy/MM/dd",
            "MM-dd-yyyy",
            "dd-MM-yyyy"
        };

        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                return result;
        }

        // Try generic parse
        if (DateTime.TryParse(value, out var generic))
            return generic;

        return null;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. It derives missing names, enforces length
    /// limits, and checks money values, changing items in place before duplicate detection sees
    /// them.
    /// </summary>
    private Task ValidateItems(
        ImportCsvCommand command,
        ImportCsvResult result,
        CancellationToken cancellationToken)
    {
        foreach (var item in result.Items)
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                // Try to generate from road number and road name
                if (!string.IsNullOrWhiteSpace(item.RoadName) || !string.IsNullOrWhiteSpace(item.RoadNumber))
                {
                    // Either part may be missing, and Trim removes the extra space: road name
                    // "Santa Fe" with number "1234" gives "Santa Fe 1234", and number "1234" alone
                    // gives "1234".
                    item.Name = $"{item.RoadName} {item.RoadNumber}".Trim();
                }
                else if (!string.IsNullOrWhiteSpace(item.Manufacturer) && !string.IsNullOrWhiteSpace(item.ModelNumber))
                {
                    // This fallback needs both manufacturer and model number. One of them alone
                    // does not give a name.
                    item.Name = $"{item.Manufacturer} {item.ModelNumber}".Trim();
                }
                else
                {
                    item.Errors.Add("Name is required");
                    item.Status = CsvItemStatus.HasErrors;
                    result.ValidationErrors.Add(new CsvValidationError
                    {
                        RowNumber = item.RowNumber,
                        FieldName = "Name",
                        Message = "Name is required. Provide a name, or road name + road number.",
                        Severity = CsvValidationSeverity.Error
                    });
                }
            }

            // Validate length constraints
            if (item.Name?.Length > 200)
            {
                // Only the first 50 characters are echoed in the error, to keep the message short.
                item.Errors.Add("Name exceeds 200 characters");
                item.Status = CsvItemStatus.HasErrors;
                result.ValidationErrors.Add(new CsvValidationError
                {
                    RowNumber = item.RowNumber,
                    FieldName = "Name",
                    Value = item.Name[..50] + "...",
                    Message = "Name exceeds maximum length of 200 characters",
                    Severity = CsvValidationSeverity.Error
                });
            }

            // Overlong notes are a Warning rather than an error; they are cut to 2000 characters
            // and the row stays importable.
            if (item.Notes?.Length > 2000)
            {
                result.ValidationErrors.Add(new CsvValidationError
                {
                    RowNumber = item.RowNumber,
                    FieldName = "Notes",
                    Message = "Notes exceeds 2000 characters and will be truncated",
                    Severity = CsvValidationSeverity.Warning
                });
                item.Notes = item.Notes[..2000];
            }

            // Validate values
            if (item.PurchasePrice < 0)
            {
                // This adds an Error to the list and to the item's messages without changing the
                // item's Status.
                item.Errors.Add("Purchase price cannot be negative");
                result.ValidationErrors.Add(new CsvValidationError
                {
                    RowNumber = item.RowNumber,
                    FieldName = "PurchasePrice",
                    Value = item.PurchasePrice.ToString(),
                    Message = "Purchase price must be >= 0",
                    Severity = CsvValidationSeverity.Error
                });
            }

            if (item.CurrentValue < 0)
            {
                // A negative current value is a Warning and is clamped to zero, so it is stored as
                // 0.
                result.ValidationErrors.Add(new CsvValidationError
                {
                    RowNumber = item.RowNumber,
                    FieldName = "CurrentValue",
                    Value = item.CurrentValue.ToString(),
                    Message = "Current value must be >= 0",
                    Severity = CsvValidationSeverity.Warning
                });
                item.CurrentValue = 0;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads all non-deleted items of the organization into memory once, then compares every row
    /// that is not already HasErrors against them. Rows are compared only to stored items, not to
    /// other rows of the same file.
    /// </summary>
    private async Task CheckDuplicates(
        ImportCsvCommand command,
        ImportCsvResult result,
        CancellationToken cancellationToken)
    {
        // Get existing items for the organization
        var existingItems = await _context.RollingStocks
            .Where(rs => rs.OrganizationId == command.OrganizationId && rs.DeletedAt == null)
            .Select(rs => new { rs.Id, rs.Name, rs.RoadNumber, rs.ReportingMark })
            .ToListAsync(cancellationToken);

        foreach (var item in result.Items.Where(i => i.Status != CsvItemStatus.HasErrors))
        {
            // Check for duplicate by name or road number
            var duplicate = existingItems.FirstOrDefault(e =>
                e.Name?.Equals(item.Name, StringComparison.OrdinalIgnoreCase) == true ||
                (!string.IsNullOrEmpty(e.RoadNumber) && !string.IsNullOrEmpty(item.RoadNumber) &&
                 e.RoadNumber.Equals(item.RoadNumber, StringComparison.OrdinalIgnoreCase) &&
                 (e.ReportingMark?.Equals(item.ReportingMark, StringComparison.OrdinalIgnoreCase) == true ||
                  (string.IsNullOrEmpty(e.ReportingMark) && string.IsNullOrEmpty(item.ReportingMark)))));

            if (duplicate != null)
            {
                item.ExistingItemId = duplicate.Id;
                // Under Update handling the status stays Duplicate, and ExistingItemId tells
                // PerformImport which entity to merge into.
                item.Status = CsvItemStatus.Duplicate;

                switch (command.DuplicateHandling)
                {
                    case DuplicateHandling.Skip:
                        item.Status = CsvItemStatus.Skipped;
                        result.Warnings.Add($"Row {item.RowNumber}: Skipping duplicate '{item.Name}'");
                        break;
                    case DuplicateHandling.Error:
                        item.Status = CsvItemStatus.HasErrors;
                        item.Errors.Add($"Duplicate found: '{item.Name}' already exists");
                        result.ValidationErrors.Add(new CsvValidationError
                        {
                            RowNumber = item.RowNumber,
                            FieldName = "Name",
                            Value = item.Name ?? "",
                            Message = "Duplicate item found. Change duplicate handling or rename the item.",
                            Severity = CsvValidationSeverity.Error
                        });
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Creates or updates entities for Valid rows and for Update-mode duplicates inside one
    /// transaction. A failing row is marked, logged and rethrown so the whole batch rolls back, and
    /// the exception then reaches HandleAsync's catch. After a successful save, the counts of rows
    /// actually written replace the preview counts.
    /// </summary>
    private async Task PerformImport(
        ImportCsvCommand command,
        ImportCsvResult result,
        CancellationToken cancellationToken)
    {
        int created = 0, updated = 0;
        bool hasErrors = false;

        await _context.ExecuteInTransactionAsync(async ct =>
        {
            foreach (var item in result.Items.Where(i =>
                i.Status == CsvItemStatus.Valid ||
                (i.Status == CsvItemStatus.Duplicate && command.DuplicateHandling == DuplicateHandling.Update)))
            {
                try
                {
                    // The row is skipped silently, without being counted, when the stored item has
                    // disappeared since CheckDuplicates ran.
                    if (item.ExistingItemId.HasValue && command.DuplicateHandling == DuplicateHandling.Update)
                    {
                        // Update existing
                        var existing = await _context.RollingStocks
                            .FirstOrDefaultAsync(rs => rs.Id == item.ExistingItemId.Value, ct);

                        if (existing != null)
                        {
                            UpdateRollingStock(existing, item);
                            item.ImportedItemId = existing.Id;
                            item.Status = CsvItemStatus.Updated;
                            updated++;
                        }
                    }
                    else
                    {
                        // Create new
                        var rollingStock = CreateRollingStock(command.OrganizationId, item);
                        _context.RollingStocks.Add(rollingStock);
                        // The new entity's Id is read before saving, so it comes from
                        // RollingStock.Create and not from the database.
                        item.ImportedItemId = rollingStock.Id;
                        item.Status = CsvItemStatus.Created;
                        created++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error importing row {RowNumber}", item.RowNumber);
                    item.Status = CsvItemStatus.HasErrors;
                    item.Errors.Add($"Import failed: {ex.Message}");
                    hasErrors = true;
                    throw; // Trigger transaction rollback
                }
            }

            // If any errors occurred, throw to rollback transaction
            if (hasErrors)
            {
                result.Success = false;
                result.ErrorMessage = "Import rolled back due to errors. No changes were saved.";
                _logger.LogWarning("CSV import rolled back due to errors");
                throw new OperationCanceledException("CSV import rolled back due to errors");
            }

            // The save runs inside the transaction, so a failure here also rolls back every
            // created and updated row.
            await _context.SaveChangesAsync(ct);

            result.CreateCount = created;
            result.UpdateCount = updated;

            _logger.LogInformation("CSV import complete: {Created} created, {Updated} updated", created, updated);
        }, cancellationToken);
    }

    /// <summary>
    /// Builds a new entity and applies only the fields the row supplies. A missing reporting mark
    /// becomes an empty string, road name falls back to Manufacturer and then to "Unknown", and
    /// scale defaults to "HO".
    /// </summary>
    private static RollingStock CreateRollingStock(Guid organizationId, CsvImportItem item)
    {
        var reportingMark = item.ReportingMark ?? "";
        var roadName = item.RoadName ?? item.Manufacturer ?? "Unknown";
        var scale = item.Scale ?? "HO";

        var rollingStock = RollingStock.Create(
            organizationId,
            reportingMark,
            roadName,
            item.Type,
            scale,
            item.RoadNumber,
            introducedEra: RailroadEra.Unknown);

        if (!string.IsNullOrWhiteSpace(item.Name))
            rollingStock.SetName(item.Name);

        if (!string.IsNullOrWhiteSpace(item.Manufacturer) || !string.IsNullOrWhiteSpace(item.ModelNumber))
            rollingStock.UpdateTechnicalSpecs(item.Manufacturer, item.ModelNumber, null, null);

        if (item.PurchasePrice.HasValue || item.PurchaseDate.HasValue || !string.IsNullOrWhiteSpace(item.PurchasedFrom))
            rollingStock.UpdatePurchaseInfo(item.PurchasePrice, item.PurchaseDate, item.PurchasedFrom);

        if (item.CurrentValue.HasValue)
            rollingStock.SetValuation(item.CurrentValue.Value);

        if (!string.IsNullOrWhiteSpace(item.Condition))
        {
            var condition = ParseCondition(item.Condition);
            rollingStock.UpdateCondition(condition);
        }

        if (!string.IsNullOrWhiteSpace(item.Location))
            rollingStock.UpdateLocation(null, item.Location);

        if (!string.IsNullOrWhiteSpace(item.Notes))
            rollingStock.UpdateNotes(item.Notes);

        if (!string.IsNullOrWhiteSpace(item.DccAddress) || !string.IsNullOrWhiteSpace(item.DecoderType))
        {
            // Power type is "DCC" when an address is given and "DC" when only a decoder type is
            // given.
            var hasDcc = !string.IsNullOrWhiteSpace(item.DccAddress);
            rollingStock.UpdateOperationalDetails(
                null, null, false, hasDcc,
                item.DccAddress, hasDcc ? "DCC" : "DC", null);
            if (!string.IsNullOrWhiteSpace(item.DecoderType))
                rollingStock.SetDecoderInfo(null, item.DecoderType);
        }

        return rollingStock;
    }

    /// <summary>
    /// Matches whole trimmed words only, and anything unrecognized, such as "Like New", becomes
    /// Good rather than Unknown.
    /// </summary>
    private static ItemCondition ParseCondition(string condition)
    {
        var lower = condition.Trim().ToLowerInvariant();
        return lower switch
        {
            "mint" or "new" or "perfect" => ItemCondition.Mint,
            "exc" or "excellent" or "near mint" => ItemCondition.Excellent,
            "good" or "very good" or "vg" => ItemCondition.Good,
            "fair" or "average" => ItemCondition.Fair,
            "poor" or "damaged" or "rough" => ItemCondition.Poor,
            "junk" or "for parts" or "parts" => ItemCondition.Junk,
            "unknown" => ItemCondition.Unknown,
            _ => ItemCondition.Good
        };
    }

    /// <summary>
    /// Merges a row into a stored item. Each group of fields is touched only when the row supplies
    /// at least one of its values, and a missing value in a group keeps the stored one. Because
    /// Other means "not provided" here, a row cannot change a stored type to Other.
    /// </summary>
    private static void UpdateRollingStock(RollingStock existing, CsvImportItem item)
    {
        // Only update non-null fields from the import
        if (!string.IsNullOrWhiteSpace(item.Name))
            existing.SetName(item.Name);

        // A parsed type other than Other is enough to rewrite the basic info, with the stored text
        // fields kept where the row is blank.
        if (!string.IsNullOrWhiteSpace(item.RoadName) || !string.IsNullOrWhiteSpace(item.RoadNumber) ||
            !string.IsNullOrWhiteSpace(item.ReportingMark) || item.Type != RollingStockType.Other ||
            !string.IsNullOrWhiteSpace(item.Scale))
            existing.UpdateBasicInfo(
                item.ReportingMark ?? existing.ReportingMark,
                item.RoadName ?? existing.RoadName,
                item.RoadNumber ?? existing.RoadNumber,
                item.Type != RollingStockType.Other ? item.Type : existing.Type,
                item.Scale ?? existing.Scale);

        if (!string.IsNullOrWhiteSpace(item.Manufacturer) || !string.IsNullOrWhiteSpace(item.ModelNumber))
            existing.UpdateTechnicalSpecs(
                item.Manufacturer ?? existing.Manufacturer,
                item.ModelNumber ?? existing.ModelNumber,
                existing.ManufacturerSku, existing.YearManufactured);

        if (item.PurchasePrice.HasValue || item.PurchaseDate.HasValue || !string.IsNullOrWhiteSpace(item.PurchasedFrom))
            existing.UpdatePurchaseInfo(
                item.PurchasePrice ?? existing.PurchasePrice,
                item.PurchaseDate ?? existing.PurchaseDate,
                item.PurchasedFrom ?? existing.PurchaseFrom);

        if (item.CurrentValue.HasValue)
            existing.SetValuation(item.CurrentValue.Value);

        if (!string.IsNullOrWhiteSpace(item.Condition))
        {
            var condition = ParseCondition(item.Condition);
            existing.UpdateCondition(condition);
        }

        if (!string.IsNullOrWhiteSpace(item.Location))
            existing.UpdateLocation(existing.LocationId, item.Location);

        if (!string.IsNullOrWhiteSpace(item.Notes))
            existing.UpdateNotes(item.Notes);

        if (!string.IsNullOrWhiteSpace(item.DccAddress) || !string.IsNullOrWhiteSpace(item.DecoderType))
        {
            // DCC stays on once the stored item has it, and an existing power type is kept. The
            // "DCC" or "DC" default applies only when the stored item has none.
            var hasDcc = !string.IsNullOrWhiteSpace(item.DccAddress) || existing.HasDcc;
            existing.UpdateOperationalDetails(
                existing.CouplerType, existing.TruckType,
                existing.HasSound, hasDcc,
                item.DccAddress ?? existing.DccAddress,
                existing.PowerType ?? (hasDcc ? "DCC" : "DC"),
                existing.DecoderBrand);
            if (!string.IsNullOrWhiteSpace(item.DecoderType))
                existing.SetDecoderInfo(existing.DecoderManufacturer, item.DecoderType);
        }
    }
}
