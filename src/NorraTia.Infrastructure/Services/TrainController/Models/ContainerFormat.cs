namespace NorraTia.Infrastructure.Services.TrainController.Models;

/// <summary>How the file was packed: a zip archive holding the MFC stream, or the raw stream.</summary>
public enum ContainerFormat
{
    Zip,
    RawMfc
}
