namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// What a layout graph edge links: a track segment or a wire (CTC code line) link.
/// </summary>
public enum GraphEdgeKind
{
    Track = 0,
    Wire = 1
}
