namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of maintenance-of-way asset.
/// </summary>
public enum MowAssetKind
{

}
