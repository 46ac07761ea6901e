namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A pin to create on a board; MediaSourceId refers to media uploaded beforehand.
/// </summary>
public class PinterestPinRequest
{
    public string BoardId { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Link { get; set; }
    public string? MediaSourceId { get; set; }
}

/// <summary>
/// A Pinterest pin.
/// </summary>
public class PinterestPinResponse
{
    public string Id { get; set; } = string.Empty;
    public string? BoardId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Link { get; set; }
}

/// <summary>
/// A Pinterest board.
/// </summary>
public class PinterestBoardResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Privacy { get; set; }
}

/// <summary>
/// A carousel pin to create.
/// </summary>
public class PinterestCarouselRequest
{
}

/// <summary>
/// A Pinterest Ads campaign to create or update.
/// </summary>
public class PinterestCampaignRequest
{
}

/// <summary>
/// A Pinterest Ads campaign.
/// </summary>
public class PinterestCampaignResponse
{
}

/// <summary>
/// A Pinterest ad group to create.
/// </summary>
public class PinterestAdGroupRequest
{
}

/// <summary>
/// A Pinterest ad group.
/// </summary>
public class PinterestAdGroupResponse
{
}
