/*
 * Holds the request and the reply for rendering one stored switchlist as a downloadable file, with
 * the format and optional sections chosen by flags.
 */
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class GenerateSwitchlistPdfCommand : ICommand<GenerateSwitchlistPdfResult>
{
    public Guid SwitchlistId { get; set; }
    public Guid OrganizationId { get; set; }
    public SwitchlistFormat Format { get; set; }
    public bool IncludeTrackDiagram { get; set; }
    /// <summary>
    /// Timing estimates and checkboxes are included unless a caller sets them to false, while the
    /// track diagram is off by default.
    /// </summary>
    public bool IncludeTimingEstimates { get; set; } = true;
    public bool IncludeCheckboxes { get; set; } = true;
}

public class GenerateSwitchlistPdfResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string FileName { get; set; } = string.Empty;
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = "application/pdf";
}
