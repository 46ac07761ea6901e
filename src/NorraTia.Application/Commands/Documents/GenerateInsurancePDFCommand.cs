/*
 * Carries the inputs for building an insurance report PDF and, as a tracked command, exposes an
 * operation code chosen by whether a rolling stock id is set.
 */
using NorraTia.Application.Commands.Integrations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Documents;

/// <summary>
/// Command to generate Insurance Report PDF
/// </summary>
public class GenerateInsurancePDFCommand : ICommand<ExportFileResult>, ITrackedCommand
{
    /// <summary>
    /// Null gives the code DOC_INS_FULL; any value, even an empty Guid, gives DOC_INS_SINGLE.
    /// </summary>
    public Guid? RollingStockId { get; set; }
    public InsuranceReportOptions Options { get; set; } = null!;
    public bool IncludePhotos { get; set; } = true;
    public bool IncludeValuations { get; set; } = true;

    // ITrackedCommand implementation
    public string OperationCode => RollingStockId.HasValue
        ? "DOC_INS_SINGLE"
        : "DOC_INS_FULL";
}
