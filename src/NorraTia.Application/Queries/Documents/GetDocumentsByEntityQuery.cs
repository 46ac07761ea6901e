/*
 * Names one linked entity by id and type; the result is its attached documents.
 */
using NorraTia.Application.DTOs.Documents;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Documents;

public record GetDocumentsByEntityQuery : IQuery<IEnumerable<DocumentDto>>
{
    public Guid EntityId { get; init; }
    public string EntityType { get; init; } = string.Empty;
}
