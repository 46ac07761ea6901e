using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

/// <summary>
/// Query: retrieve the full detail record for a single museum.
/// </summary>
public class GetMuseumByIdQuery : IQuery<MuseumDto>
{
    /// <summary>The museum to load.</summary>
    public Guid MuseumId { get; set; }

    /// <summary>
    /// Authenticated caller, or null for an anonymous request.
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Leaving userId out gives an anonymous request; MuseumId has no such default and must be
    /// supplied.
    /// </summary>
    public GetMuseumByIdQuery(Guid museumId, Guid? userId = null)
    {
        MuseumId = museumId;
        UserId = userId;
    }
}
