/*
 * Defines the request and response shapes for a layout's panel segmentation: the query carries
 * only a layout id, and the response holds one LayoutPanelDto per panel.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Returns the panel segmentation for a layout.
/// </summary>
public sealed class GetLayoutPanelsQuery : IQuery<LayoutPanelsResponseDto>
{
    public Guid LayoutId { get; set; }
}

public sealed class LayoutPanelsResponseDto
{
    public Guid LayoutId { get; init; }
    public List<LayoutPanelDto> Panels { get; init; } = new();
}

/// <summary>
/// Properties are init-only, so a panel entry is fixed once built.
/// </summary>
public sealed class LayoutPanelDto
{
    public Guid Id { get; init; }
    public int Index { get; init; }
    public int GridWidth { get; init; }
    public int GridHeight { get; init; }
    public int CellSize { get; init; }
    public int MinCol { get; init; }
    public int MinRow { get; init; }
    public string Name { get; init; } = string.Empty;
}
