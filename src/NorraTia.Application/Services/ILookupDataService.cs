/*
 * Declares parameterless lookup lists of LookupItemDto for manufacturers, scales, categories,
 * railroads, eras, conditions and decoders, none of which take a cancellation token.
 */
namespace NorraTia.Application.Services;

public interface ILookupDataService
{
    Task<List<LookupItemDto>> GetManufacturersAsync();

    Task<List<LookupItemDto>> GetScalesAsync();

    Task<List<LookupItemDto>> GetCategoriesAsync();

    Task<List<LookupItemDto>> GetRailroadsAsync();

    Task<List<LookupItemDto>> GetErasAsync();

    Task<List<LookupItemDto>> GetConditionsAsync();

    Task<List<LookupItemDto>> GetDecodersAsync();
}
