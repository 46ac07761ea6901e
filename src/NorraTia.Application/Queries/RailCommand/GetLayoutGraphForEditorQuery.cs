/*
 * Defines the request for one layout's graph in editor form, identified by LayoutId.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetLayoutGraphForEditorQuery : IQuery<LayoutGraphEditorDto>
{
    public Guid LayoutId { get; set; }
}
