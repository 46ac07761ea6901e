/*
 * Query for one layout's switchboard in editor form, keyed by LayoutId.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetSwitchboardForEditorQuery : IQuery<SwitchboardEditorDto>
{
    public Guid LayoutId { get; set; }
}
