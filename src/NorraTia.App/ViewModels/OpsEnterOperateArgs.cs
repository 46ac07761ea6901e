using NorraTia.App.Services;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>Handoff from the ops cockpit into the live work surface.</summary>
public sealed record OpsEnterOperateArgs(IOpsSessionRealtime Realtime, AuthorityLevel Authority);
