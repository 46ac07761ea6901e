using NorraTia.Application.DTOs.FinOps;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.FinOps;

/// <summary>
/// The result type is nullable, so callers must handle the case where no coupon detail comes back.
/// </summary>
public class GetCouponDetailQuery : IQuery<CouponDetailDto?>
{
    public Guid CouponId { get; set; }
}
