namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Why a rolling-stock asset changed location or holder.
/// </summary>
public enum AssetTransferReason
{
    FirstOnYard = 0,
    Placement = 1,
    Lifted = 2,
    BlockShuffle = 3,
    Loaded = 4,
    Other = 5
}
