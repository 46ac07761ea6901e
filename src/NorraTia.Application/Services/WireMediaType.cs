/*
 * Names three wire media kinds, photo, video and voice note, numbered 0 to 2.
 */
namespace NorraTia.Application.Services;

public enum WireMediaType
{
    Photo = 0,
    Video = 1,
    VoiceNote = 2
}
