using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Prototypes;

/// <summary>
/// Command to fetch real locomotive photos from Wikidata and set them as
/// ProductionPhotoUrl on matching prototype records.
/// </summary>
public class ImportWikidataPrototypesCommand : ICommand<ImportWikidataPrototypesResult>
{
}
