/*
 * Defines AutoMapper maps from the Location entity to a detailed LocationDto and a lighter
 * LocationListDto. Both compute a stored-item count and a full path string. Only the detailed map
 * adds the parent name and the child locations.
 */
using AutoMapper;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mappings;

public class LocationMappingProfile : Profile
{
    public LocationMappingProfile()
    {
        // ParentLocationName is null when no parent is loaded, and StoredItemCount is 0 when
        // StoredItems is null, so relations that were not loaded map to defaults.
        CreateMap<Location, LocationDto>()
            .ForMember(dest => dest.ParentLocationName,
                opt => opt.MapFrom(src => src.ParentLocation != null ? src.ParentLocation.Name : null))
            .ForMember(dest => dest.ChildLocations,
                opt => opt.MapFrom(src => src.ChildLocations))
            .ForMember(dest => dest.StoredItemCount,
                opt => opt.MapFrom(src => src.StoredItems != null ? src.StoredItems.Count : 0))
            .ForMember(dest => dest.FullPath,
                opt => opt.MapFrom(src => src.GetFullPath(" > ")))
            .ForMember(dest => dest.Capacity,
                opt => opt.MapFrom(src => src.Capacity));

        // FullPath passes the same " > " separator to GetFullPath as the detailed map, so list and
        // detail DTOs give matching path strings.
        CreateMap<Location, LocationListDto>()
            .ForMember(dest => dest.StoredItemCount,
                opt => opt.MapFrom(src => src.StoredItems != null ? src.StoredItems.Count : 0))
            .ForMember(dest => dest.FullPath,
                opt => opt.MapFrom(src => src.GetFullPath(" > ")))
            .ForMember(dest => dest.Capacity,
                opt => opt.MapFrom(src => src.Capacity));
    }
}
