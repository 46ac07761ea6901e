/*
 * The members are implicitly numbered 0, 1 and 2, so reordering them changes any stored numeric
 * values.
 */
namespace NorraTia.Application.Services.Signaling;

public enum OverrideType
{
    Replace,
    Restrict,
    Upgrade
}
