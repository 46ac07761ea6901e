namespace NorraTia.Domain.Enums;

/// <summary>
/// Reason given when reporting content.
/// </summary>
public enum ReportReason
{
    IllegalContent = 0,
    ChildSafety = 1,
    Violence = 2,
    Harassment = 3,
    HateSpeech = 4,
    SexualContent = 5,
    Scam = 6,
    Spam = 7,
    Copyright = 8,
    Misinformation = 9,
    MaliciousLinks = 10
}
