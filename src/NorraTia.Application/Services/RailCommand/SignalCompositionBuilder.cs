/*
 * Value-equal records for signal and block nodes on cells, and links between node ids.
 */
using System;

namespace NorraTia.Application.Services.RailCommand;

public record SignalNode(Guid NodeId, Guid CellId, string AspectCount);
public record BlockNode(Guid NodeId, Guid CellId, string Name);
public record SignalEdge(Guid SourceNodeId, Guid TargetNodeId);
