/*
 * Resends a pending admin invitation by loading it with its subscription plan, refusing unknown,
 * accepted or revoked ones, extending an expiry that is near, emailing an HTML reminder and then
 * saving. The send sits in its own try, so a mail failure still persists the expiry change and
 * returns success with EmailSent false. Any other exception is logged and turned into a generic
 * failure result. The extension must run before the email is built because the body prints the
 * invitation's ExpiresAt.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Admin;

/// <summary>
/// Input for the handler below: InvitationId selects the invitation, and ResentBy is used only in
/// the success log entry, not in any check.
/// </summary>
public class ResendAdminInvitationCommand : ICommand<ResendAdminInvitationResult>
{
    public Guid InvitationId { get; set; }
    public Guid ResentBy { get; set; }
}

/// <summary>
/// IsSuccess and EmailSent are independent, so IsSuccess true with EmailSent false means the
/// invitation was found, checked and saved but the mail could not be sent. ErrorMessage is set only
/// on the failure paths.
/// </summary>
public class ResendAdminInvitationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public bool EmailSent { get; set; }
}

public class ResendAdminInvitationCommandHandler
    : ICommandHandler<ResendAdminInvitationCommand, ResendAdminInvitationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    private readonly IAppLinkBuilder _appLinkBuilder;
    private readonly ILogger<ResendAdminInvitationCommandHandler> _logger;

    public ResendAdminInvitationCommandHandler(
        IApplicationDbContext context,
        IEmailService emailService,
        IAppLinkBuilder appLinkBuilder,
        ILogger<ResendAdminInvitationCommandHandler> logger)
    {
        _context = context;
        _emailService = emailService;
        _appLinkBuilder = appLinkBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result for every outcome instead of throwing: the three guard clauses and the
    /// outer catch all return IsSuccess false with a message, so callers inspect the result rather
    /// than catch.
    /// </summary>
    public async Task<ResendAdminInvitationResult> HandleAsync(
        ResendAdminInvitationCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Include loads the subscription plan in the same query because
            // SendInvitationEmailAsync prints its name; without it this query leaves the
            // navigation unloaded and the email shows the fallback plan name. An unknown id yields
            // null, which is handled next.
            var invitation = await _context.AdminInvitations
                .Include(i => i.SubscriptionPlan)
                .FirstOrDefaultAsync(i => i.Id == command.InvitationId, cancellationToken);

            if (invitation == null)
            {
                return new ResendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation not found"
                };
            }

            if (invitation.IsAccepted)
            {
                return new ResendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation has already been accepted"
                };
            }

            if (invitation.IsRevoked)
            {
                return new ResendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation has been revoked"
                };
            }

            // Extend expiration if less than 7 days remaining
            if (invitation.ExpiresAt < DateTime.UtcNow.AddDays(7))
            {
                // Any invitation expiring within seven days of now gets ExtendExpiration(30),
                // including one that has already expired. For example, one expiring in 3 days
                // qualifies, while one expiring in 10 days keeps its date; how the 30 is applied
                // is decided by the entity method.
                invitation.ExtendExpiration(30);
            }

            // Resend email
            bool emailSent = false;
            // A separate try keeps an email failure from reaching the outer catch: the warning is
            // logged, MarkEmailSent is skipped and emailSent stays false, but the save below still
            // runs.
            try
            {
                await SendInvitationEmailAsync(invitation, cancellationToken);
                invitation.MarkEmailSent();
                emailSent = true;
            }
            catch (Exception emailEx)
            {
                _logger.LogWarning(emailEx, "Failed to resend admin invitation email to {Email}", invitation.Email);
            }

            // One save covers both the possible expiry extension and the MarkEmailSent change; an
            // exception here falls to the outer catch and returns failure even if the email has
            // already gone out.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Admin invitation resent for {Email} by user {ResentBy}",
                invitation.Email, command.ResentBy);

            return new ResendAdminInvitationResult
            {
                IsSuccess = true,
                EmailSent = emailSent
            };
        }
        catch (Exception ex)
        {
            // Covers lookup and save errors; the caller gets a fixed message while the exception
            // detail stays in the log.
            _logger.LogError(ex, "Error resending admin invitation {InvitationId}", command.InvitationId);
            return new ResendAdminInvitationResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while resending the invitation"
            };
        }
    }

    /// <summary>
    /// Builds the reminder's HTML body and hands it to the email service; exceptions from either
    /// step propagate to the inner catch in HandleAsync.
    /// </summary>
    private async Task SendInvitationEmailAsync(AdminInvitation invitation, CancellationToken cancellationToken)
    {
        // The link is the application's base URL plus the registration path, with the invitation
        // token as the invite query value.
        var invitationUrl = _appLinkBuilder.GetBaseUrl() + $"/auth/register?invite={invitation.Token}";

        var subject = "Reminder: You're Invited to Join NorraTia!";
        // The personal-message block is included only when the message has non-whitespace content;
        // otherwise an empty string is spliced into the body, so no empty box appears.
        var personalMessageSection = !string.IsNullOrWhiteSpace(invitation.PersonalMessage)
            ? $@"<div style=""background-color: #f0f9ff; border-left: 4px solid #0ea5e9; padding: 16px 20px; margin: 24px 0; border-radius: 0 8px 8px 0;"">
                    <strong style=""color: #1f2937;"">Personal message:</strong><br/>
                    <span style=""color: #374151;"">{WebUtility.HtmlEncode(invitation.PersonalMessage)}</span>
                </div>"
            : "";

        // Inviter name, personal message and plan name are HTML-encoded before insertion, and a
        // missing plan falls back to the literal "Premium". The expiry prints as month name,
        // two-digit day and four-digit year under the current thread culture.
        var htmlBody = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
</head>
<body style=""margin: 0; padding: 0; background-color: #f3f4f6; font-family: Arial, sans-serif;"">
    <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""background-color: #f3f4f6;"">
        <tr>
            <td style=""padding: 40px 20px;"">
                <table role=""presentation"" align=""center"" width=""600"" cellspacing=""0"" cellpadding=""0"" style=""max-width: 600px; margin: 0 auto; background-color: #ffffff; border-radius: 12px; box-shadow: 0 4px 6px rgba(0, 0, 0, 0.1);"">
                    <!-- Header -->
                    <tr>
                        <td style=""background: linear-gradient(135deg, #f59e0b 0%, #d97706 100%); padding: 32px; border-radius: 12px 12px 0 0; text-align: center;"">
                            <span style=""font-size: 32px;"">🔔</span>
                            <h1 style=""margin: 8px 0 0 0; color: #ffffff; font-size: 28px; font-weight: bold;"">NorraTia</h1>
                        </td>
                    </tr>
                    <!-- Content -->
                    <tr>
                        <td style=""padding: 40px 32px;"">
                            <h2 style=""color: #1f2937; margin: 0 0 24px 0; font-size: 24px;"">Reminder: You're Invited!</h2>

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 0 0 16px 0;"">Hi there!</p>

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 0 0 16px 0;"">
                                This is a friendly reminder that <strong style=""color: #1f2937;"">{WebUtility.HtmlEncode(invitation.InvitedByName)}</strong> has invited you to join
                                <strong style=""color: #0ea5e9;"">NorraTia</strong> — the premier platform for model railroad
                                inventory management and community.
                            </p>

                            {personalMessageSection}

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 24px 0;"">
                                You've been pre-approved for the <strong style=""color: #0ea5e9;"">{WebUtility.HtmlEncode(invitation.SubscriptionPlan?.Name ?? "Premium")}</strong> plan!
                            </p>

                            <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""margin: 32px 0;"">
                                <tr>
                                    <td align=""center"">
                                        <a href=""{invitationUrl}"" style=""background-color: #0ea5e9; color: #ffffff; padding: 16px 32px; text-decoration: none; border-radius: 8px; font-weight: bold; font-size: 16px; display: inline-block;"">Accept Invitation</a>
                                    </td>
                                </tr>
                            </table>

                            <p style=""font-size: 14px; color: #6b7280; margin: 24px 0 8px 0;"">Or copy and paste this link into your browser:</p>
                            <p style=""font-size: 14px; color: #0ea5e9; word-break: break-all; margin: 0 0 24px 0;"">{invitationUrl}</p>

                            <p style=""font-size: 14px; color: #6b7280; margin: 0;"">This invitation expires on {invitation.ExpiresAt:MMMM dd, yyyy}.</p>
                        </td>
                    </tr>
                    <!-- Footer -->
                    <tr>
                        <td style=""background-color: #f9fafb; padding: 24px 32px; border-radius: 0 0 12px 12px; border-top: 1px solid #e5e7eb;"">
                            <p style=""font-size: 12px; color: #9ca3af; margin: 0; text-align: center;"">
                                If you didn't expect this invitation, you can safely ignore this email.
                            </p>
                            <p style=""font-size: 12px; color: #9ca3af; margin: 12px 0 0 0; text-align: center;"">
                                © 2025 NorraTia. All rights reserved.
                            </p>
                        </td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>
</body>
</html>";

        await _emailService.SendEmailAsync(invitation.Email, subject, htmlBody, true, cancellationToken);
    }
}
