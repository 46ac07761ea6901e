namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// How a contributor's name is displayed on catalog pages.
    /// </summary>
    public enum ContributionAttribution
    {
        /// <summary>Show as "Anonymous".</summary>
        Anonymous = 1,
        /// <summary>Show as display name (e.g., "John S.").</summary>
        DisplayName = 2,
        /// <summary>Show full real name.</summary>
        FullName = 3
    }
}
