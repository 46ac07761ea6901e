/*
 * Reports where a vision analysis stands: its status text, progress and current step, plus
 * nullable completion time, error and result.
 */
namespace NorraTia.Application.DTOs;

public class VisionAnalysisStatusDto
{
    public Guid AnalysisId { get; set; }
    public string Status { get; set; } = string.Empty;
    public double Progress { get; set; }
    public string? CurrentStep { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Error { get; set; }
    public VisionAnalysisResultDto? Result { get; set; }
}
