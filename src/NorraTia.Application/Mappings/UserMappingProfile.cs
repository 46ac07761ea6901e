/*
 * Registers AutoMapper maps from ApplicationUser to UserDto and from OrganizationMembership to its
 * DTO. The user map fills Organizations from Memberships, and each membership element is converted
 * through the second map.
 */
using AutoMapper;
using NorraTia.Application.DTOs.Users;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Mappings;

/// <summary>
/// AutoMapper profile for User entity mappings.
/// </summary>
public class UserMappingProfile : Profile
{
    public UserMappingProfile()
    {
        CreateMap<ApplicationUser, UserDto>()
            .ForMember(dest => dest.Organizations, opt => opt.MapFrom(src => src.Memberships));

        CreateMap<OrganizationMembership, OrganizationMembershipDto>()
            .ForMember(dest => dest.OrganizationName, opt => opt.MapFrom(src => src.Organization.Name));
    }
}
