/*
 * Records that a user marked a museum, held as an Organization, as a favorite. Every property has
 * a private setter and is filled by Create, so an instance cannot be changed through its public
 * members after creation.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities;

public class UserMuseumFavorite
{
    public Guid Id { get; private set; }

    public Guid UserId { get; private set; }

    public Guid MuseumId { get; private set; }

    public DateTime CreatedAt { get; private set; }

    // Navigation
    public virtual Organization Museum { get; private set; } = null!;

    [JsonConstructor]
    private UserMuseumFavorite()
    {
        // Required for EF Core - [JsonConstructor] for System.Text.Json (MVC model binding)
    }

    public static UserMuseumFavorite Create(Guid userId, Guid museumId)
    {
        // Both IDs must differ from Guid.Empty; this check does not look up whether the user or
        // museum exists.
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));
        if (museumId == Guid.Empty)
            throw new ArgumentException("Museum ID is required", nameof(museumId));

        return new UserMuseumFavorite
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            MuseumId = museumId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
