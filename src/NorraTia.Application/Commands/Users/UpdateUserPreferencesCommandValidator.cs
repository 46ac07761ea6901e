/*
 * Declares FluentValidation rules for a user-preferences update: UserId must be non-empty and
 * Preferences must be non-null. Only when Preferences is present are its fields checked against
 * numeric ranges and fixed lists of allowed strings.
 */
using NorraTia.Domain.ValueObjects;
using FluentValidation;

namespace NorraTia.Application.Commands.Users;

public class UpdateUserPreferencesCommandValidator : AbstractValidator<UpdateUserPreferencesCommand>
{
    public UpdateUserPreferencesCommandValidator()
    {
        RuleFor(x => x.UserId)
            .NotEmpty()
            .WithMessage("UserId is required");

        RuleFor(x => x.Preferences)
            .NotNull()
            .WithMessage("Preferences are required");

        // The When guard keeps the nested selectors from reading a null Preferences, so a null
        // object yields only the "required" error.
        When(x => x.Preferences is not null, () =>
        {
            // Both bounds are inclusive: 10 and 200 pass, while 9 and 201 fail.
            RuleFor(x => x.Preferences.ItemsPerPage)
                .InclusiveBetween(10, 200)
                .WithMessage("Items per page must be between 10 and 200");

            // Zero is accepted and, per the message, means no auto logout; any negative value
            // fails.
            RuleFor(x => x.Preferences.AutoLogoutMinutes)
                .GreaterThanOrEqualTo(0)
                .WithMessage("Auto logout minutes must be >= 0 (0 = never)");

            // Array Contains compares strings exactly and case-sensitively, so "dark" passes while
            // "Dark" or null fails; the same holds for the lists below.
            RuleFor(x => x.Preferences.Theme)
                .Must(theme => new[] { "light", "dark", "auto" }.Contains(theme))
                .WithMessage("Theme must be 'light', 'dark', or 'auto'");

            RuleFor(x => x.Preferences.TimeFormat)
                .Must(format => new[] { "12h", "24h" }.Contains(format))
                .WithMessage("Time format must be '12h' or '24h'");

            RuleFor(x => x.Preferences.MeasurementSystem)
                .Must(system => new[] { "Imperial", "Metric" }.Contains(system))
                .WithMessage("Measurement system must be 'Imperial' or 'Metric'");

            RuleFor(x => x.Preferences.DefaultExportFormat)
                .Must(format => new[] { "CSV", "Excel", "JSON", "PDF" }.Contains(format))
                .WithMessage("Export format must be 'CSV', 'Excel', 'JSON', or 'PDF'");
        });
        }
        }
