namespace NorraTia.Application.Queries.Photos;

/// <summary>
/// Filter for photos by vision analysis state.
/// </summary>
public enum PhotoVisionFilter
{
    /// <summary>
    /// All is 0 and so the default, meaning no filter.
    /// </summary>
    All,
    Analyzed,
    Pending,
    RequiresReview
}
