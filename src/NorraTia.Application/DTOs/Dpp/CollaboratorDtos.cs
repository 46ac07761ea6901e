namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// An outreach message to send to a collaborator.
/// </summary>
public class SendOutreachDto
{
}

/// <summary>
/// Outreach figures of an organisation (sent, replies, conversions).
/// </summary>
public class CollaborationAnalytics
{
}
