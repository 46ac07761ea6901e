namespace NorraTia.Domain.Entities.Economy;

/// <summary>
/// A product flow of an economy data batch. No loader emits one yet, so it has no members and no table.
/// </summary>
public sealed class EconomyProductFlow;
