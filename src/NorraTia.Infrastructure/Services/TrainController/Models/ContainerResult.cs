/*
 * Carries container bytes with their format, internal file name and both sizes.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public record ContainerResult(
    byte[] BinaryData,
    ContainerFormat Format,
    string InternalFileName,
    long CompressedSizeBytes,
    long UncompressedSizeBytes);
