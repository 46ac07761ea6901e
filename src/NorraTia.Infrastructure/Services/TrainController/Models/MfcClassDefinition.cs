/*
 * Records a class name's offset, schema version and name length.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public record MfcClassDefinition(
    int Offset,
    string ClassName,
    int SchemaVersion,
    int NameLength);
