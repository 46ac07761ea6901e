namespace NorraTia.Application.DTOs.Forums;

/// <summary>
/// One reply to a forum thread as the thread detail result carries it; no file reads its members yet.
/// </summary>
public class ForumReplyDto
{
}
