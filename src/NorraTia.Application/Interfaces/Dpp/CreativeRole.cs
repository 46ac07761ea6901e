/*
 * Roles a creative can have; the default value is Primary, which is 0.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum CreativeRole
{
    Primary,
    Thumbnail,
    Video,
    Carousel,
    Logo,
}
