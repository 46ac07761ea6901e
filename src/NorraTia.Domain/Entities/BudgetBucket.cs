namespace NorraTia.Domain.Entities;

/// <summary>
/// Bucket of a railroad budget.
/// </summary>
public enum BudgetBucket
{
    Operations = 0,
    Maintenance = 1,
    Capital = 2,
    Personnel = 3,
    Llm = 4,
    Contingency = 5
}
