using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Supported Digital Presence Platform (DPP) external providers.
/// </summary>
public enum DppPlatform
{
    /// <summary>Meta platform (Facebook, Instagram).</summary>
    Meta = 1,

    /// <summary>Google platform (Google Ads, Google Analytics 4, YouTube).</summary>
    Google = 2,

    /// <summary>YouTube video platform (standalone adapter for video-specific campaigns).</summary>
    YouTube = 3,

    /// <summary>Reddit advertising platform.</summary>
    RedditAds = 4,

    /// <summary>LinkedIn platform.</summary>
    LinkedIn = 5,

    /// <summary>X platform (formerly Twitter).</summary>
    X = 6,

    /// <summary>Pinterest platform.</summary>
    Pinterest = 7,

    /// <summary>TikTok platform.</summary>
    TikTok = 8,

    /// <summary>Reddit organic content platform (community posts, comments).</summary>
    RedditContent = 9,

    /// <summary>Reddit platform (Data API — activity, outreach, community).</summary>
    Reddit = 10,

    /// <summary>NorraTia platform (web social posting).</summary>
    NorraTia = 100,

    /// <summary>Sendgrid platform (Twilio SendGrid Email API integration).</summary>
    SendGrid = 101,
    Unknown = 102,
    YouTubeShorts = 103,
    RedditMediaThread = 104,
    NorraTiaPILine = 105,
    IAA = 106,
    Copart = 107,
    IronPlanet = 108,
    LKQ = 109,
    Unreserved = 110,
    Xcentric = 111,
    Adesa = 112,
    Ritchie = 113,
    Insurance = 114,
    FacebookPage = 115,
    GoogleBusinessProfile = 116,
    LinkedInCompany = 117,
    TwitterX = 118,
    TikTokBusiness = 119,
    Instagram = 120,
    Facebook = 121,
    GoogleSearch = 122,
    GoogleAds = 123
}

/// <summary>
/// Lifecycle status of a DPP marketing campaign.
/// </summary>
public enum DppCampaignStatus
{
    /// <summary>Campaign has been created but not yet submitted or launched.</summary>
    Draft = 0,

    /// <summary>Campaign is waiting for a scheduled start date.</summary>
    Scheduled = 1,

    /// <summary>Campaign is currently actively running and delivering impressions.</summary>
    Active = 2,

    /// <summary>Campaign execution is paused temporarily.</summary>
    Paused = 3,

    /// <summary>Campaign end date has passed or budget was fully allocated.</summary>
    Completed = 4,

    /// <summary>Campaign has been archived.</summary>
    Archived = 5
}

/// <summary>
/// Whether a DPP campaign is paid advertising or organic content.
/// </summary>
public enum DppCampaignType
{
    /// <summary>Paid advertising campaign.</summary>
    Paid = 0,

    /// <summary>Organic (unpaid) content campaign.</summary>
    Organic = 1
}

/// <summary>
/// Fundamental business promotional objective of a campaign.
/// </summary>
public enum DppCampaignObjective
{
    /// <summary>Maximize brand recall and brand reach.</summary>
    Awareness = 0,

    /// <summary>Drive web visitors to target landing pages.</summary>
    Traffic = 1,

    /// <summary>Drive social engagements, comments, and shares.</summary>
    Engagement = 2,

    /// <summary>Generate prospect user registrations and form submissions.</summary>
    Leads = 3,

    /// <summary>Drive completed checkout, downloads, or subscription registrations.</summary>
    Conversions = 4,

    /// <summary>Drive direct product sales, cart completion, and revenue.</summary>
    Sales = 5
}

/// <summary>
/// Specific subtype/format of a post or media creation.
/// </summary>
public enum DppPostType
{
    /// <summary>Text-only copy post.</summary>
    Text = 0,

    /// <summary>Single static photo post.</summary>
    Image = 1,

    /// <summary>Video stream or short-form video post.</summary>
    Video = 2,

    /// <summary>Multi-slide image carousel post.</summary>
    Carousel = 3,

    /// <summary>Ephemeral story post (24-hour visibility).</summary>
    Story = 4,

    /// <summary>Short vertical reel post.</summary>
    Reel = 5,

    /// <summary>Short-form video format (YouTube Shorts, 9:16 vertical).</summary>
    Short = 6,
    TextOnly = 7,
    Educational = 8
}

/// <summary>
/// Lifecycle status of a DPP post or message sent to external network.
/// </summary>
public enum DppPostStatus
{
    /// <summary>Asset is configured but not queued for send.</summary>
    Draft = 0,

    /// <summary>Post is queued in execution worker thread.</summary>
    Scheduled = 1,

    /// <summary>Post has been successfully delivered and live on platform.</summary>
    Published = 2,

    /// <summary>Provider API rejected the request or service was down.</summary>
    Failed = 3,

    /// <summary>Post was removed from external network.</summary>
    Deleted = 4,

    /// <summary>Post is awaiting approval before it can be published.</summary>
    PendingApproval = 5,

    /// <summary>Post was rejected during approval.</summary>
    Rejected = 6
}

/// <summary>
/// Type of external conversion event captured via tracking pixel.
/// </summary>
public enum DppConversionType
{
    /// <summary>Registration account signup event.</summary>
    Signup = 0,

    /// <summary>Subscription plan activation event.</summary>
    Subscription = 1,

    /// <summary>Direct product purchase completion.</summary>
    Purchase = 2,

    /// <summary>Qualified lead submission.</summary>
    Lead = 3,

    /// <summary>Waitlist registration signup.</summary>
    Waitlist = 4,

    /// <summary>Free trial start event.</summary>
    TrialStart = 5,

    /// <summary>Plan upgrade event.</summary>
    PlanUpgrade = 6,

    /// <summary>Shopping cart addition event.</summary>
    AddToCart = 7,

    /// <summary>Checkout initiation event.</summary>
    InitiateCheckout = 8,

    /// <summary>Landing page view event.</summary>
    PageView = 9,

    /// <summary>Custom tracked event.</summary>
    Custom = 99
}

/// <summary>
/// Attribution query model for calculating conversion probability credit.
/// </summary>
public enum DppAttributionModel
{
    /// <summary>Credits the campaign active immediately before conversion.</summary>
    LastClick = 0,

    /// <summary>Credits the campaign active when user first discovered brand.</summary>
    FirstClick = 1,

    /// <summary>Credits all campaign touches equally.</summary>
    Linear = 2,

    /// <summary>Credits recent campaign touches higher than older ones.</summary>
    TimeDecay = 3,

    /// <summary>40-20-40 touch split between discovery, middle, and conversion steps.</summary>
    PositionBased = 4,

    /// <summary>Machine learning calculated score based on conversion history.</summary>
    DataDriven = 5,
    LastTouch = 6,
    FirstTouch = 7,
    Position = 8
}

/// <summary>
/// Category classification of assets within a specific platform workspace.
/// </summary>
public enum DppAssetCategory
{
    /// <summary>Brand logo, identity guide, and fonts.</summary>
    Brand = 0,

    /// <summary>Final approved campaign print and social ad creatives.</summary>
    Campaign = 1,

    /// <summary>Asset intended for standard social feeds.</summary>
    Social = 2,

    /// <summary>Outreach email template and press kit media.</summary>
    Outreach = 3,

    /// <summary>Design layout templates and base designs.</summary>
    Template = 4,

    /// <summary>AI-generated creations and variations.</summary>
    Generated = 5,
    Uncategorized = 6,
    General = 7,
    AiGenerated = 8,
    Other = 9
}

/// <summary>
/// Asset type class categorization.
/// </summary>
public enum DppAssetType
{
    /// <summary>Static image file (webp, jpg, png).</summary>
    Image = 0,

    /// <summary>Video streaming or encoded movie (mp4, webm).</summary>
    Video = 1,

    /// <summary>Standard document file (pdf, html).</summary>
    Document = 2,

    /// <summary>Audio clip (mp3).</summary>
    Audio = 3,

    /// <summary>Brand logo asset.</summary>
    Logo = 4,

    /// <summary>Custom typography font asset.</summary>
    Font = 5
}

/// <summary>
/// Color and size aspect ratio category of a design creative.
/// </summary>
public enum DppAspectRatioCategory
{
    /// <summary>Unknown layout parameters.</summary>
    Unknown = 0,

    /// <summary>Square 1:1 (e.g. Facebook Feed).</summary>
    Square = 1,

    /// <summary>Landscape 16:9 or 1.91:1 (e.g. YouTube, Twitter).</summary>
    Landscape = 2,

    /// <summary>Vertical Portrait 9:16 or 4:5 (e.g. Instagram Stories/Reels).</summary>
    Portrait = 3,

    /// <summary>Ultra-wide Cinematic aspect 21:9.</summary>
    Wide = 4
}

/// <summary>
/// Processing state of AI generation requests.
/// </summary>
public enum DppGenerationStatus
{
    /// <summary>Generation request is pending queue execution.</summary>
    Pending = 0,

    /// <summary>Inference is actively processing tokens.</summary>
    Processing = 1,

    /// <summary>Generation completed successfully.</summary>
    Completed = 2,

    /// <summary>Generation failed due to provider quota or timeout.</summary>
    Failed = 3,
    Queued = Pending
}

/// <summary>
/// AI Content generation operation mode.
/// </summary>
public enum DppGenerationType
{
    /// <summary>Standard image generation from text prompt (alias for backward compat).</summary>
    ImageFromPrompt = 0,

    /// <summary>Standard image generation from text prompt.</summary>
    Image = 0,

    /// <summary>Regional inpainting on existing creative raster.</summary>
    ImageEdit = 1,

    /// <summary>Style variations of existing creative raster.</summary>
    ImageVariation = 2,

    /// <summary>Video sequence generation from static raster steps.</summary>
    VideoFromImages = 3,

    /// <summary>Marketing copy text body and headline generation.</summary>
    AdCopy = 4,

    /// <summary>Social media post caption generation.</summary>
    SocialCaption = 5,

    /// <summary>Intelligent focal-point crop for aspect ratio adaptation.</summary>
    SmartCrop = 6,

    /// <summary>Background removal / object cutout.</summary>
    BackgroundRemoval = 7,

    /// <summary>AI upscale to higher resolution.</summary>
    Upscale = 8,

    /// <summary>AI Avatar presenter video generation.</summary>
    AvatarVideo = 9,

    /// <summary>Generate UGC-style video from a product/website URL.</summary>
    UrlToVideo = 10,

    /// <summary>Generate stitched shorts video from multiple clips.</summary>
    AiShorts = 11,

    /// <summary>Generate a narrated video from a text script.</summary>
    TextToVideo = 12,

    /// <summary>Text to speech audio generation.</summary>
    TextToSpeech = 13,
    ImageGeneration = 14,
    VideoSynthesis = 15,
    VideoCampaign = 16
}

/// <summary>
/// AI Generation backend provider registry options.
/// </summary>
public enum DppGenerationProvider
{
    /// <summary>OpenAI (DALL·E, GPT-4o, Sora, TTS).</summary>
    OpenAI = 0,

    /// <summary>Google (Imagen, Veo, Gemini).</summary>
    Google = 1,

    /// <summary>Creatify AI (Avatars, UGC Shopper Video).</summary>
    Creatify = 2,

    /// <summary>Azure OpenAI.</summary>
    Azure = 3,
    OopV3 = 4,
    OopVideoGenerator = 5,
    Gemini = 6,
    Imagen = 7,
    GoogleCloud = 8,
    AzureSpeech = 9,
    HeyGen = 10
}

/// <summary>
/// Execution status of a DPP background job.
/// </summary>
public enum DppJobStatus
{
    /// <summary>Job is queued and waiting to run.</summary>
    Queued = 0,

    /// <summary>Job is currently running.</summary>
    Running = 1,

    /// <summary>Job finished successfully.</summary>
    Completed = 2,

    /// <summary>Job failed.</summary>
    Failed = 3,

    /// <summary>Job was cancelled.</summary>
    Cancelled = 4,
    Pending = Queued
}

/// <summary>
/// Direction of data synchronization with an external platform.
/// </summary>
public enum DppSyncDirection
{
    /// <summary>Local data is pushed to the platform.</summary>
    Push = 0,

    /// <summary>Platform data is pulled locally.</summary>
    Pull = 1,

    /// <summary>Data is synchronized both ways.</summary>
    Bidirectional = 2
}

/// <summary>
/// Status of a synchronization run with an external platform.
/// </summary>
public enum DppSyncStatus
{
    /// <summary>Sync is waiting to start.</summary>
    Pending = 0,

    /// <summary>Sync is in progress.</summary>
    InProgress = 1,

    /// <summary>Sync finished successfully.</summary>
    Completed = 2,

    /// <summary>Sync failed.</summary>
    Failed = 3,

    /// <summary>Sync was skipped.</summary>
    Skipped = 4
}

/// <summary>
/// Contact outreach CRM funnel stage.
/// </summary>
public enum DppOutreachStatus
{
    /// <summary>Target profile has been added to CRM but not contacted yet.</summary>
    Identified = 0,

    /// <summary>Email or social DM has been sent to target.</summary>
    Contacted = 1,

    /// <summary>Target has replied to outreach message.</summary>
    Responded = 2,

    /// <summary>Discussing pricing, terms, or drafting collaboration agreement.</summary>
    Negotiating = 3,

    /// <summary>Target is an active official partner.</summary>
    Partnered = 4,

    /// <summary>Target declined collaboration invitation.</summary>
    Declined = 5,

    /// <summary>Target gone quiet or lost communication channel.</summary>
    Inactive = 6,
    Queued = 7,
    Sent = 8,
    Opened = 9,
    Clicked = 10,
    Replied = 11
}

/// <summary>
/// Chronological activity engagement type in outreach journey steps.
/// </summary>
public enum DppOutreachActivityType
{
    /// <summary>Email has been sent to target contact.</summary>
    EmailSent = 0,

    /// <summary>Target has opened the outreach email.</summary>
    EmailOpened = 1,

    /// <summary>Target has clicked a tracking link in the outreach email.</summary>
    LinkClicked = 2,

    /// <summary>Target has replied to outreach email.</summary>
    ReplyReceived = 3,

    /// <summary>A meeting or discovery call has been scheduled.</summary>
    MeetingScheduled = 4,

    /// <summary>Internal administrative notes or outreach comments.</summary>
    Note = 5,

    /// <summary>Lead workflow stage status changed.</summary>
    StatusChanged = 6,
    Reply = ReplyReceived,
    NoteAdded = Note
}

/// <summary>
/// Classification of external marketing affiliates and content collaborators.
/// </summary>
public enum DppCollaboratorType
{
    /// <summary>YouTube video content creator.</summary>
    YouTuber = 0,

    /// <summary>Social media sphere influencer.</summary>
    Influencer = 1,

    /// <summary>Article blog content writer.</summary>
    Blogger = 2,

    /// <summary>Podcast audio host.</summary>
    Podcaster = 3,

    /// <summary>Official hobby club organization.</summary>
    Club = 4,

    /// <summary>Museum or history exhibition facility.</summary>
    Museum = 5,

    /// <summary>Hobby goods retailer or manufacturer.</summary>
    Manufacturer = 6,
    Other = 7
}

/// <summary>
/// Lifecycle status of an asset group within a campaign.
/// </summary>
public enum DppAssetGroupStatus
{
    /// <summary>Ad group is setup in Draft.</summary>
    Draft = 0,

    /// <summary>Ad group is active in delivery.</summary>
    Active = 1,

    /// <summary>Delivery is paused.</summary>
    Paused = 2,

    /// <summary>Ad group deleted.</summary>
    Removed = 3
}

/// <summary>
/// Delivery superiority grade assigned to creative media assets in rotation.
/// </summary>
public enum DppAssetPerformanceLabel
{
    /// <summary>Evaluation parameters unresolved.</summary>
    Pending = 0,

    /// <summary>Underperforming media layout.</summary>
    Low = 1,

    /// <summary>Healthy delivery standard.</summary>
    Good = 2,

    /// <summary>Top yielding media creative asset layout.</summary>
    Best = 3
}

/// <summary>
/// Machine learning composition categorization structure of ad group asset bins.
/// </summary>
public enum DppAssetRole
{
    /// <summary>Short expanded text headline header (up to 30 chars).</summary>
    Headline = 0,

    /// <summary>Long-form extended Google demand gen text header (up to 90 chars).</summary>
    LongHeadline = 1,

    /// <summary>Promotional CTA description text string (up to 90 chars).</summary>
    Description = 2,

    /// <summary>Primary id field rectangular 1.91:1 containment container.</summary>
    MarketingImage = 3,

    /// <summary>Primary id field square 1:1 creative layer.</summary>
    SquareMarketingImage = 4,

    /// <summary>Primary id field vertical 4:5 mobile-containment layer.</summary>
    PortraitMarketingImage = 5,

    /// <summary>Brand identification logo file input field.</summary>
    Logo = 6,

    /// <summary>Square 1:1 vector image mark containment field representation.</summary>
    SquareLogo = 7,

    /// <summary>Embeddable video reference string identifier.</summary>
    Video = 8,

    /// <summary>Standalone target video campaign platform identifier reference index.</summary>
    YouTubeVideo = 9,

    /// <summary>Action-oriented button triggering destination URL target loop action.</summary>
    CallToAction = 10,

    /// <summary>Renderable authorized business text string identifier entry.</summary>
    BusinessName = 11
}
