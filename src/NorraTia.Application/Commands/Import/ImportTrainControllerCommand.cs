namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Command to import a Train Controller file into the application.
/// </summary>
public class ImportTrainControllerCommand : NorraTia.SharedKernel.ICommand<ImportTrainControllerResult>
{
    /// <summary>The file stream containing the Train Controller content.</summary>
    public Stream FileStream { get; set; } = null!;

    /// <summary>The original file name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>The organization ID to import the data into.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>If true, parse the file but don't save to database (preview mode).</summary>
    public bool PreviewOnly { get; set; }

    /// <summary>
    /// Optional existing layout the import should land in.
    /// </summary>
    public Guid? TargetLayoutId { get; set; }
}
