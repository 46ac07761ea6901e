namespace NorraTia.Application.Queries.Dpp.SocialPost;

/// <summary>
/// One row of the social post list.
/// </summary>
public class DppSocialPostListItem
{
}
