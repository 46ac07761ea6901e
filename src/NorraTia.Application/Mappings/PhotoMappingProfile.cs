using AutoMapper;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Mappings;

public class PhotoMappingProfile : Profile
{
    public PhotoMappingProfile()
    {
        // The same shape the photo queries project: CdnUrl is the storage URL, the summary is the
        // stored analysis, and the uploader's name is empty when UploadedBy is not loaded.
        CreateMap<Photo, PhotoDto>()
            .ForMember(dest => dest.CdnUrl, opt => opt.MapFrom(src => src.StorageUrl))
            .ForMember(dest => dest.AiAnalysisSummary, opt => opt.MapFrom(src => src.AnalysisResults))
            .ForMember(dest => dest.UploadedByName, opt => opt.MapFrom(src => src.UploadedBy != null
                ? src.UploadedBy.DisplayName ?? src.UploadedBy.Email ?? string.Empty
                : string.Empty));
    }
}
