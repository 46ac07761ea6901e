using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PromptManagement;

/// <summary>
/// Command to run a test case against a prompt version in the sandbox
/// </summary>
public class RunPromptTestCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// ID of the prompt version to test
    /// </summary>
    public Guid PromptVersionId { get; set; }

    /// <summary>
    /// Name of the test case
    /// </summary>
    public string TestName { get; set; } = string.Empty;

    /// <summary>
    /// Optional test image URL
    /// </summary>
    public string? TestImageUrl { get; set; }

    /// <summary>
    /// Optional test parameters (JSON object)
    /// </summary>
    public string? TestParameters { get; set; }

    /// <summary>
    /// Optional expected output for comparison
    /// </summary>
    public string? ExpectedOutput { get; set; }
}
