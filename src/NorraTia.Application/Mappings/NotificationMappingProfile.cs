using AutoMapper;
using NorraTia.Application.DTOs.Notifications;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mappings;

public class NotificationMappingProfile : Profile
{
    public NotificationMappingProfile()
    {
        // Every NotificationPreferencesDto member has a same-named NotificationPreferences property.
        CreateMap<NotificationPreferences, NotificationPreferencesDto>();
    }
}
