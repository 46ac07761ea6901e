namespace NorraTia.Domain.Entities;

/// <summary>
/// Status of a railroad budget.
/// </summary>
public enum BudgetStatus
{
    Active = 0,
    Frozen = 1,
    Closed = 2
}
