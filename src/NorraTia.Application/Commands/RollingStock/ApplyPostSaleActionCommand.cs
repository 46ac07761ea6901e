/*
 * Carries a rolling stock item's id and the post-sale action to apply to it.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.RollingStock;

public class ApplyPostSaleActionCommand : ICommand<bool>
{
    public Guid RollingStockId { get; set; }
    public PostSaleAction Action { get; set; }
}
