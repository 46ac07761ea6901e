namespace NorraTia.Application.DTOs.Forums;

/// <summary>
/// A forum thread as the thread detail result carries it; no file reads its members yet.
/// </summary>
public class ForumThreadDto
{
}
