/*
 * Exports an organization's rolling stock as a CSV or JSON file held in memory. HandleAsync first
 * asks the subscription service whether export is allowed, then loads every item for the
 * organization, applies the optional request filters, sorts the results and maps them to flat
 * RollingStockExportDto rows. It then passes the rows to GenerateJsonExport or GenerateCsvExport.
 * The bytes, content type, file name and counts come back in an ExportResultDto. A plan denial
 * still returns Success with FeatureNotAvailable set, while any exception becomes a Failure
 * result.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common.Models;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

/// <summary>
/// Stateless apart from injected services, so one instance can serve repeated export requests;
/// _currentUserService is injected but HandleAsync does not read it.
/// </summary>
public class ExportRollingStockCommandHandler 
    : ICommandHandler<ExportRollingStockCommand, Result<ExportResultDto>>
{
    private readonly IRollingStockRepository _repository;
    private readonly ICurrentUserService _currentUserService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<ExportRollingStockCommandHandler> _logger;

    public ExportRollingStockCommandHandler(
        IRollingStockRepository repository,
        ICurrentUserService currentUserService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<ExportRollingStockCommandHandler> logger)
    {
        _repository = repository;
        _currentUserService = currentUserService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<Result<ExportResultDto>> HandleAsync(
        ExportRollingStockCommand request, 
        CancellationToken cancellationToken)
    {
        try
        {
            // Subscription-enforcement gate. Data export is tier-restricted.
            var exportCheck = await _subscriptionEnforcement
                .CanExportDataAsync(request.OrganizationId, cancellationToken);
            if (!exportCheck.IsAllowed)
            {
                _logger.LogWarning(
                    "Data export feature not available for organization {OrganizationId}: {DenialReason}",
                    request.OrganizationId, exportCheck.DenialReason);

                // A denial is reported as Success, not Failure, so callers must check
                // FeatureNotAvailable before reading FileContent, which stays unset here. When
                // DenialReason is null, the fixed plan message is used.
                return Result<ExportResultDto>.Success(new ExportResultDto
                {
                    FeatureNotAvailable = true,
                    ErrorMessage = exportCheck.DenialReason
                        ?? "Data export is not available on your current plan",
                    SuggestedUpgradeTier = exportCheck.SuggestedUpgradeTier
                });
            }

            // All of the organization's items are fetched first, and the filters below run on the
            // returned collection, after the repository call.
            var items = await _repository.GetAllWithDetailsAsync(request.OrganizationId, cancellationToken);
            var query = items.AsQueryable();

            // Apply filters
            if (request.AssetId.HasValue)
            {
                // Filters are chained with Where, so they combine with AND. An AssetId narrows the
                // result to at most the single matching item, and the other filters can then
                // remove even that one.
                query = query.Where(rs => rs.Id == request.AssetId.Value);
            }

            if (!string.IsNullOrEmpty(request.FilterByScale))
            {
                query = query.Where(rs => rs.Scale == request.FilterByScale);
            }

            if (!string.IsNullOrEmpty(request.FilterByManufacturer))
            {
                // Matches by substring rather than equality. Items with a null Manufacturer are
                // excluded whenever this filter is given.
                query = query.Where(rs => rs.Manufacturer != null && 
                    rs.Manufacturer.Contains(request.FilterByManufacturer));
            }

            if (!string.IsNullOrEmpty(request.FilterByStatus))
            {
                query = query.Where(rs => rs.ServiceStatus == request.FilterByStatus);
            }

            // Sorting uses string comparison, so road numbers order as text: "100" comes before
            // "99" within the same road name.
            var data = query
                .OrderBy(rs => rs.RoadName)
                .ThenBy(rs => rs.RoadNumber)
                .ToList();


            // Location prefers the linked location's Name and falls back to the free-text
            // StorageLocation when no location is linked or its name is null. SubType is taken
            // from LegacySubType.
            var exportData = data.Select(rs => new RollingStockExportDto
            {
                Id = rs.Id.ToString(),
                ReportingMark = rs.ReportingMark,
                RoadName = rs.RoadName,
                RoadNumber = rs.RoadNumber,
                Type = rs.Type.ToString(),
                SubType = rs.LegacySubType,
                ServiceStatus = rs.ServiceStatus,
                PurchasePrice = rs.PurchasePrice,
                Scale = rs.Scale,
                Manufacturer = rs.Manufacturer,
                CurrentValue = rs.CurrentValue,
                Location = rs.Location?.Name ?? rs.StorageLocation,
                Condition = rs.Condition.ToString(),
                PurchaseDate = rs.PurchaseDate,
                PurchaseFrom = rs.PurchaseFrom,
                HasDcc = rs.HasDcc,
                HasSound = rs.HasSound,
                Notes = rs.Notes
            }).ToList();

            byte[] fileContent;
            string contentType;
            string fileName;

            // Any format other than JSON takes the CSV branch.
            if (request.Format == ExportFormat.JSON)
            {
                fileContent = await GenerateJsonExport(exportData);
                contentType = "application/json";
                // The timestamp is UTC and only goes down to seconds, so two exports finishing in
                // the same second get the same file name.
                fileName = $"rolling_stock_export_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json";
            }
            else // CSV
            {
                fileContent = await GenerateCsvExport(exportData);
                contentType = "text/csv";
                fileName = $"rolling_stock_export_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv";
            }

            _logger.LogInformation(
                "Exported {Count} rolling stock items for organization {OrgId} in {Format} format",
                exportData.Count, request.OrganizationId, request.Format);

            // FileSizeBytes is the length of the encoded bytes, so for the CSV it includes the
            // UTF-8 preamble.
            return Result<ExportResultDto>.Success(new ExportResultDto
            {
                FileName = fileName,
                FileContent = fileContent,
                ContentType = contentType,
                RecordCount = exportData.Count,
                FileSizeBytes = fileContent.Length
            });
        }
        catch (Exception ex)
        {
            // Every exception is caught and its message is embedded in the failure text returned
            // to the caller.
            _logger.LogError(ex, "Error exporting rolling stock");
            return Result<ExportResultDto>.Failure($"Error exporting data: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps the rows in an object with exportDate, itemCount and items. The camelCase policy
    /// renames the DTO properties, for example RoadName becomes roadName. Serialization is
    /// synchronous, and Task.FromResult only fits the async signature.
    /// </summary>
    private async Task<byte[]> GenerateJsonExport(List<RollingStockExportDto> data)
    {
        var options = new JsonSerializerOptions 
        { 
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        var exportObject = new
        {
            exportDate = DateTime.UtcNow,
            itemCount = data.Count,
            items = data
        };

        var json = JsonSerializer.Serialize(exportObject, options);
        return await Task.FromResult(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Builds the CSV by hand, so the header order and the per-row WriteField order must stay
    /// identical: 18 columns, with Scale and Manufacturer placed before the purchase columns.
    /// Adding a column means editing both lists in the same position.
    /// </summary>
    private async Task<byte[]> GenerateCsvExport(List<RollingStockExportDto> data)
    {
        using var memoryStream = new MemoryStream();
        // StreamWriter given Encoding.UTF8 writes the UTF-8 byte order mark at the start of the
        // stream.
        using var writer = new StreamWriter(memoryStream, Encoding.UTF8);
        using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture);

        // Write CSV header
        csv.WriteField("ID");
        csv.WriteField("Reporting Mark");
        csv.WriteField("Road Name");
        csv.WriteField("Road Number");
        csv.WriteField("Type");
        csv.WriteField("Sub Type");
        csv.WriteField("Service Status");
        csv.WriteField("Scale");
        csv.WriteField("Manufacturer");
        csv.WriteField("Purchase Price");
        csv.WriteField("Purchase Date");
        csv.WriteField("Purchase From");
        csv.WriteField("Current Value");
        csv.WriteField("Location");
        csv.WriteField("Condition");
        csv.WriteField("Has DCC");
        csv.WriteField("Has Sound");
        csv.WriteField("Notes");
        await csv.NextRecordAsync();

        foreach (var item in data)
        {
            csv.WriteField(item.Id);
            csv.WriteField(item.ReportingMark);
            csv.WriteField(item.RoadName);
            csv.WriteField(item.RoadNumber ?? "");
            csv.WriteField(item.Type);
            csv.WriteField(item.SubType ?? "");
            csv.WriteField(item.ServiceStatus ?? "");
            csv.WriteField(item.Scale);
            csv.WriteField(item.Manufacturer ?? "");
            // Null prices become empty cells, and others get two decimals: 45.5 is written as
            // "45.50". Dates use the yyyy-MM-dd pattern.
            csv.WriteField(item.PurchasePrice?.ToString("F2") ?? "");
            csv.WriteField(item.PurchaseDate?.ToString("yyyy-MM-dd") ?? "");
            csv.WriteField(item.PurchaseFrom ?? "");
            csv.WriteField(item.CurrentValue?.ToString("F2") ?? "");
            csv.WriteField(item.Location ?? "");
            csv.WriteField(item.Condition);
            // Booleans are written as Yes/No rather than True/False.
            csv.WriteField(item.HasDcc ? "Yes" : "No");
            csv.WriteField(item.HasSound ? "Yes" : "No");
            csv.WriteField(item.Notes ?? "");
            await csv.NextRecordAsync();
        }

        // The StreamWriter's buffered text must be flushed into memoryStream before ToArray reads
        // it. Without this, the tail of the file would be missing.
        await writer.FlushAsync();
        return memoryStream.ToArray();
    }
}
