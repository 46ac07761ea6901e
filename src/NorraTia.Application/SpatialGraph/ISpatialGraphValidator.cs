/*
 * Checks a spatial graph document and returns the validation issues found in it.
 */
namespace NorraTia.Application.SpatialGraph;

public interface ISpatialGraphValidator
{
    IReadOnlyList<SpatialGraphValidationIssue> Validate(SpatialGraphDocument document);
}
