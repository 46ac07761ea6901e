using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Query to get all built-in panel templates.
/// </summary>
public class GetPanelTemplatesQuery : IQuery<GetPanelTemplatesResult>
{
}
