/*
 * Holds optional page URL, console errors, network failures, breadcrumbs and local storage as
 * text.
 */
namespace NorraTia.Application.Interfaces;

public record BrowserContextSanitized(
    string? PageUrl,
    string? ConsoleErrors,
    string? NetworkFailures,
    string? UserBreadcrumbs,
    string? LocalStorage
);
