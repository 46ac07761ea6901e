/*
 * Six comparison operators, numbered 0 to 5 in declaration order.
 */
namespace NorraTia.Domain.Entities.PanelPro.Automation
{
    public enum CompareOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual
    }
}
