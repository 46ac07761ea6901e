using AutoMapper;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mappings;

public class ModerationMappingProfile : Profile
{
    public ModerationMappingProfile()
    {
        // Every PlayerReportDto member has a same-named PlayerReport property.
        CreateMap<PlayerReport, PlayerReportDto>();
    }
}
