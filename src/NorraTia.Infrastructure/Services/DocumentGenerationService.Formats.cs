using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public partial class DocumentGenerationService
{
    /// <summary>
    /// The formats each report type has a generator for; a type with none gets an empty list.
    /// </summary>
    public IReadOnlyList<ExportFormat> GetAvailableFormats(ReportType reportType) => reportType switch
    {
        ReportType.Inventory => [ExportFormat.Pdf, ExportFormat.Csv, ExportFormat.Excel, ExportFormat.Json, ExportFormat.Text],
        ReportType.Valuation => [ExportFormat.Pdf, ExportFormat.Csv, ExportFormat.Excel, ExportFormat.Json],
        ReportType.Insurance => [ExportFormat.Pdf],
        ReportType.Tax or ReportType.Maintenance => [ExportFormat.Pdf, ExportFormat.Csv, ExportFormat.Excel],
        _ => []
    };
}
