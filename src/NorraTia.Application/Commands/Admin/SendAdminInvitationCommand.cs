/*
 * Creates an admin invitation for an email address and mails the recipient a registration link.
 * The handler refuses when an active invitation or a user already exists for the normalized
 * address, or when the chosen subscription plan is missing or inactive. Otherwise it creates and
 * saves the invitation before trying the email. Sending runs in its own try block, so a failed
 * email leaves the saved invitation in place and the command still succeeds with EmailSent false.
 * SendInvitationEmailAsync builds the link from the app base URL and the invitation token, and
 * HTML-encodes the user-supplied text it places in the body.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Admin;

public class SendAdminInvitationCommand : ICommand<SendAdminInvitationResult>
{
    /// <summary>
    /// Lowercased and trimmed before the duplicate checks.
    /// </summary>
    public string Email { get; set; } = string.Empty;
    public Guid SubscriptionPlanId { get; set; }
    public Guid InvitedBy { get; set; }
    public string InvitedByName { get; set; } = string.Empty;
    public string? PersonalMessage { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// Passed to AdminInvitation.Create; 30 when the caller sets nothing.
    /// </summary>
    public int ExpirationDays { get; set; } = 30;
}

public class SendAdminInvitationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? InvitationId { get; set; }
    /// <summary>
    /// The same token that appears in the invite parameter of the emailed link.
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// True only when both the send and the follow-up save after MarkEmailSent succeeded.
    /// </summary>
    public bool EmailSent { get; set; }
}

public class SendAdminInvitationCommandHandler : ICommandHandler<SendAdminInvitationCommand, SendAdminInvitationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    private readonly IAppLinkBuilder _appLinkBuilder;
    private readonly ILogger<SendAdminInvitationCommandHandler> _logger;

    public SendAdminInvitationCommandHandler(
        IApplicationDbContext context,
        IEmailService emailService,
        IAppLinkBuilder appLinkBuilder,
        ILogger<SendAdminInvitationCommandHandler> logger)
    {
        _context = context;
        _emailService = emailService;
        _appLinkBuilder = appLinkBuilder;
        _logger = logger;
    }

    public async Task<SendAdminInvitationResult> HandleAsync(
        SendAdminInvitationCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Lowercases and then trims, so differences in letter case or surrounding spaces don't
            // make the same address look new to the checks below.
            var normalizedEmail = command.Email.ToLowerInvariant().Trim();

            // Only an invitation that is unaccepted, unrevoked and not yet past ExpiresAt blocks a
            // new one; expired or revoked invitations do not.
            var existingInvitation = await _context.AdminInvitations
                .FirstOrDefaultAsync(i =>
                    i.Email == normalizedEmail &&
                    !i.IsAccepted &&
                    !i.IsRevoked &&
                    i.ExpiresAt > DateTime.UtcNow,
                    cancellationToken);

            if (existingInvitation != null)
            {
                return new SendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "An active invitation already exists for this email address"
                };
            }

            // Compares the normalized string directly with the stored Email values.
            var existingUser = await _context.Users
                .AnyAsync(u => u.Email == normalizedEmail, cancellationToken);

            if (existingUser)
            {
                return new SendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "A user with this email address already exists"
                };
            }

            // The plan must exist and be active; its name is also used in the email body.
            var plan = await _context.SubscriptionPlans
                .FirstOrDefaultAsync(p => p.Id == command.SubscriptionPlanId && p.IsActive, cancellationToken);

            if (plan == null)
            {
                return new SendAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Selected subscription plan not found or inactive"
                };
            }

            // Receives command.Email as given, not normalizedEmail.
            var invitation = AdminInvitation.Create(
                command.Email,
                command.SubscriptionPlanId,
                command.InvitedBy,
                command.InvitedByName,
                command.PersonalMessage,
                command.Source,
                command.ExpirationDays);

            _context.AdminInvitations.Add(invitation);
            // Saved before sending, so the invitation exists even if the email step below fails.
            await _context.SaveChangesAsync(cancellationToken);

            var emailSent = false;
            // An exception from either the send or the second save is logged as a warning here and
            // does not fail the command.
            try
            {
                await SendInvitationEmailAsync(invitation, plan, command.PersonalMessage, cancellationToken);
                invitation.MarkEmailSent();
                // This second save persists the change made by MarkEmailSent.
                await _context.SaveChangesAsync(cancellationToken);
                emailSent = true;
            }
            catch (Exception emailEx)
            {
                _logger.LogWarning(emailEx, "Failed to send admin invitation email to {Email}", command.Email);
            }

            _logger.LogInformation(
                "Admin invitation created for {Email} with plan {PlanName} by {InvitedBy}",
                command.Email, plan.Name, command.InvitedByName);

            return new SendAdminInvitationResult
            {
                IsSuccess = true,
                InvitationId = invitation.Id,
                Token = invitation.Token,
                EmailSent = emailSent
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating admin invitation for {Email}", command.Email);
            return new SendAdminInvitationResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while creating the invitation"
            };
        }
    }

    private async Task SendInvitationEmailAsync(
        AdminInvitation invitation,
        SubscriptionPlan plan,
        string? personalMessage,
        CancellationToken cancellationToken)
    {
        // The token goes into the invite query parameter of the register page under the base URL.
        var inviteUrl = $"{_appLinkBuilder.GetBaseUrl()}/auth/register?invite={invitation.Token}";

        var subject = "You're Invited to Join NorraTia!";

        // Omitted entirely for a null, empty or whitespace message; otherwise the message is
        // HTML-encoded so any markup in it shows as plain text.
        var personalMessageSection = !string.IsNullOrWhiteSpace(personalMessage)
            ? $@"<div style=""background-color: #f0f9ff; border-left: 4px solid #0ea5e9; padding: 16px 20px; margin: 24px 0; border-radius: 0 8px 8px 0;"">
                    <strong style=""color: #1f2937;"">Personal message:</strong><br/>
                    <span style=""color: #374151;"">{WebUtility.HtmlEncode(personalMessage)}</span>
                </div>"
            : "";

        // The inviter name and plan name are HTML-encoded, and the expiry date is written as the
        // full month name, a two-digit day and a four-digit year.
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
                        <td style=""background: linear-gradient(135deg, #0ea5e9 0%, #0284c7 100%); padding: 32px; border-radius: 12px 12px 0 0; text-align: center;"">
                            <span style=""font-size: 32px;"">🚂</span>
                            <h1 style=""margin: 8px 0 0 0; color: #ffffff; font-size: 28px; font-weight: bold;"">NorraTia</h1>
                        </td>
                    </tr>
                    <!-- Content -->
                    <tr>
                        <td style=""padding: 40px 32px;"">
                            <h2 style=""color: #1f2937; margin: 0 0 24px 0; font-size: 24px;"">You're Invited!</h2>

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 0 0 16px 0;"">Hi there!</p>

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 0 0 16px 0;"">
                                <strong style=""color: #1f2937;"">{WebUtility.HtmlEncode(invitation.InvitedByName)}</strong> has invited you to join
                                <strong style=""color: #0ea5e9;"">NorraTia</strong> — the premier platform for model railroad
                                inventory management and community.
                            </p>

                            {personalMessageSection}

                            <p style=""color: #374151; font-size: 16px; line-height: 1.6; margin: 24px 0;"">
                                You've been pre-approved for the <strong style=""color: #0ea5e9;"">{WebUtility.HtmlEncode(plan.Name)}</strong> plan!
                            </p>

                            <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""margin: 32px 0;"">
                                <tr>
                                    <td align=""center"">
                                        <a href=""{inviteUrl}"" style=""background-color: #0ea5e9; color: #ffffff; padding: 16px 32px; text-decoration: none; border-radius: 8px; font-weight: bold; font-size: 16px; display: inline-block;"">Accept Invitation</a>
                                    </td>
                                </tr>
                            </table>

                            <p style=""font-size: 14px; color: #6b7280; margin: 24px 0 8px 0;"">Or copy and paste this link into your browser:</p>
                            <p style=""font-size: 14px; color: #0ea5e9; word-break: break-all; margin: 0 0 24px 0;"">{inviteUrl}</p>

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

        // Exceptions from this call propagate to the inner catch in HandleAsync.
        await _emailService.SendEmailAsync(invitation.Email, subject, htmlBody, true, cancellationToken);
    }
}
