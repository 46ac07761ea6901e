/*
 * Identification fields passed together to resolve a prototype.
 */
namespace NorraTia.Application.Interfaces;

public record PrototypeResolveRequest(
    string IdentificationSystem,
    string ReportingMark,
    string RoadNumber,
    string GlobalIdentifier,
    string EquipmentType);
