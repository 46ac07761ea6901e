using AutoMapper;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mappings;

public class RollingStockMappingProfile : Profile
{
    public RollingStockMappingProfile()
    {
        // The item's own same-named members (and flattened loaded navigations); the rest stay default.
        CreateMap<RollingStock, RollingStockDto>();
    }
}
