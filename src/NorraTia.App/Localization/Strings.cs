namespace NorraTia.App.Localization;

/// <summary>User-facing strings of the app.</summary>
public static class Strings
{
}
