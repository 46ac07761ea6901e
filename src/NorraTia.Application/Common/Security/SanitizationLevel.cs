/*
 * Three sanitization levels; Minimal is value 0, so an unset level reads as Minimal.
 */
namespace NorraTia.Application.Common.Security;

public enum SanitizationLevel
{
    Minimal,
    Standard,
    Strict
}
