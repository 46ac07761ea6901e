/*
 * Builds the application's outgoing emails and sends them through the SendGrid client. The public
 * methods funnel into the HTML SendEmailAsync overload, which puts the body into a shared branded
 * layout, derives a plain-text copy and submits one message per recipient. Bodies come from three
 * sources: inline HTML strings, EmailContentBuilder chains, or a named template filled from an
 * anonymous model. Named templates are rendered by the optional template service first, and by the
 * hard-coded builder templates in GetEmailTemplate when that service is absent or throws. The API
 * key, sender identity, IP pool and base URL are read once in the constructor and shared by every
 * later send.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.Email;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Holds only fields assigned in the constructors and never writes them afterwards, so each send
/// depends on its arguments plus that fixed configuration.
/// </summary>
public class EmailService : IEmailService
{
    private readonly ILogger<EmailService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Empty when no key is found anywhere; construction still succeeds and each SendEmailAsync
    /// call fails instead.
    /// </summary>
    private readonly string _apiKey;
    private readonly string _fromAddress;
    private readonly string _fromName;
    /// <summary>
    /// Fixed at construction and used as the prefix of every in-app link and of the footer's
    /// unsubscribe and privacy links, e.g. "{_baseUrl}/auth/login".
    /// </summary>
    private readonly string _baseUrl;
    private readonly IAppLinkBuilder _links;
    /// <summary>
    /// Null when the first constructor is used; SendEmailAsync then creates a new SendGridClient
    /// from _apiKey for each message.
    /// </summary>
    private readonly ISendGridClient? _sendGridClient;
    /// <summary>
    /// Applied to a message only when non-blank.
    /// </summary>
    private readonly string? _ipPoolName;
    /// <summary>
    /// Optional renderer tried first for named templates; when it is null or throws,
    /// RenderTemplateAsync uses the hard-coded templates instead.
    /// </summary>
    private readonly IEmailTemplateService? _templateService;

    /// <summary>
    /// Missing settings never throw here: they fall back to defaults, or to an empty key that makes
    /// the later sends fail.
    /// </summary>
    public EmailService(
        ILogger<EmailService> logger,
        IConfiguration configuration,
        IAppLinkBuilder links,
        IEmailTemplateService? templateService = null)
    {
        _logger = logger;
        _configuration = configuration;
        _links = links;
        _templateService = templateService;

        // Takes the first non-null of the SendGrid:ApiKey configuration entry, the
        // SendGrid__ApiKey environment variable and SENDGRID_API_KEY. Because ?? tests only for
        // null, an empty-string configuration value stops the chain and leaves the key empty.
        _apiKey =
            configuration["SendGrid:ApiKey"] ??
            System.Environment.GetEnvironmentVariable("SendGrid__ApiKey") ??
            System.Environment.GetEnvironmentVariable("SENDGRID_API_KEY") ??
            string.Empty;

        // The address and display name fall back to fixed defaults only when their configuration
        // entries are absent.
        _fromAddress = configuration["SendGrid:FromEmail"] ?? "noreply@norratia.example";
        _fromName = configuration["SendGrid:FromName"] ?? "NorraTia";
        // Read once, so every link this instance builds uses the value returned at construction.
        _baseUrl = _links.GetBaseUrl();
        _ipPoolName = configuration["SendGrid:IpPoolName"];
    }

    private static string? NormalizeBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (!normalized.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            normalized = $"https://{normalized}";
        }

        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Runs the first constructor for all settings, then stores the supplied client, which
    /// SendEmailAsync uses in place of creating its own.
    /// </summary>
    public EmailService(
        ILogger<EmailService> logger,
        IConfiguration configuration,
        ISendGridClient sendGridClient,
        IAppLinkBuilder links,
        IEmailTemplateService? templateService = null)
        : this(logger, configuration, links, templateService)
    {
        _sendGridClient = sendGridClient;
    }

    /// <summary>
    /// Core send path behind every other send method. With isHtml true, the body goes through
    /// WrapInDefaultTemplate for the HTML part and through StripHtml for the text part. With isHtml
    /// false, the body is sent as plain text with no HTML part. Every failure, including a missing
    /// key or a non-202 response, is logged and rethrown as an ApplicationException that wraps the
    /// original.
    /// </summary>
    public async Task SendEmailAsync(
        string to,
        string subject,
        string body,
        bool isHtml = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked per call, so a misconfigured instance only fails when it tries to send.
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                throw new ApplicationException("SendGrid API key is not configured.");
            }

            // The injected client wins; otherwise a fresh client is built from the key checked
            // just above.
            var client = _sendGridClient ?? new SendGridClient(_apiKey);
            // The plain-text part is stripped from the raw body, not from the wrapped layout, so
            // it has no header or footer text.
            var msg = new SendGridMessage
            {
                From = new EmailAddress(_fromAddress, _fromName),
                Subject = subject,
                HtmlContent = isHtml ? WrapInDefaultTemplate(body) : null,
                PlainTextContent = isHtml ? StripHtml(body) : body
            };

            // Exactly one recipient per message; bulk and admin sends call this method once per
            // address.
            msg.AddTo(new EmailAddress(to));
            // Both click-tracking flags are off, so SendGrid does not rewrite the links; one-time
            // links such as reset and confirmation URLs reach the reader exactly as built.
            msg.SetClickTracking(false, false);

            // Set IP pool if configured
            if (!string.IsNullOrWhiteSpace(_ipPoolName))
            {
                // Set only when configured; otherwise SendGrid's default pool selection applies.
                msg.IpPoolName = _ipPoolName;
            }

            // The token is passed through, so a cancellation surfaces as an exception that the
            // catch below logs and wraps like any other failure.
            var response = await client.SendEmailAsync(msg, cancellationToken);

            // Only 202 Accepted counts as success. Any other status, even another 2xx, has its
            // response body read into the exception message.
            if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
            {
                var responseBody = await response.Body.ReadAsStringAsync(cancellationToken);
                throw new ApplicationException(
                    $"SendGrid send failed: {response.StatusCode} - {responseBody}");
            }

            // Logged only after the status check passes, so this line marks an accepted send.
            _logger.LogInformation(
                "Email sent successfully to {To} with subject: {Subject}", to, subject);
        }
        catch (Exception ex)
        {
            // Also catches the exceptions thrown inside this try, so a missing-key or bad-status
            // message becomes the inner exception of the wrapper below.
            _logger.LogError(ex, "Failed to send email to {To}", to);
            throw new ApplicationException("Failed to send email: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Renders the named template against the model's public properties and sends the result as
    /// HTML, so it gets the same layout and plain-text copy as inline bodies.
    /// </summary>
    public async Task SendEmailAsync(
        string to,
        string subject,
        string templateName,
        object model,
        CancellationToken cancellationToken = default)
    {
        // Rendering does not take the cancellation token; only the send below can be cancelled.
        var body = await RenderTemplateAsync(templateName, model);
        await SendEmailAsync(to, subject, body, true, cancellationToken);
    }

    /// <summary>
    /// Starts one SendEmailAsync per recipient at once and waits for them all. A failure in one
    /// send does not stop the others, and awaiting Task.WhenAll rethrows the first failure after
    /// every send has finished.
    /// </summary>
    public async Task SendBulkEmailAsync(
        IEnumerable<string> recipients,
        string subject,
        string body,
        bool isHtml = true,
        CancellationToken cancellationToken = default)
    {
        // An empty sequence logs a count of 0 and finishes without sending anything.
        _logger.LogInformation(
            "Sending bulk email to {Count} recipients", recipients.Count());

        // Select is lazy: the sends start when Task.WhenAll enumerates the sequence on the next
        // line.
        var tasks = recipients.Select(recipient =>
            SendEmailAsync(recipient, subject, body, isHtml, cancellationToken));

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Rendering has two stages that expect different placeholder names. The template service
    /// receives snake_case keys, e.g. user_name. If it throws or is absent, plain string
    /// replacement runs over the hard-coded templates using the original PascalCase names, e.g.
    /// {{UserName}}.
    /// </summary>
    private async Task<string> RenderTemplateAsync(string templateName, object model)
    {
        // Try to use the template service first
        if (_templateService != null)
        {
            try
            {
                // Convert the model to a dictionary for the template service
                // Convert property names to snake_case to match template placeholders
                var data = new Dictionary<string, object>();
                // Reads only public instance properties, which is all the anonymous-type models
                // built in this class have.
                foreach (var prop in model.GetType().GetProperties())
                {
                    var value = prop.GetValue(model);
                    // Null properties are left out entirely, so the template service sees no key
                    // for them. Decimals, DateTime values and strings are stored unconverted.
                    if (value != null)
                    {
                        // Convert property names to snake_case for template placeholders
                        var propertyName = ToSnakeCase(prop.Name);
                        // For example, ExpirationHours is stored under expiration_hours and
                        // ResetUrl under reset_url.
                        data[propertyName] = value;
                    }
                }

                // Returns straight away on success; the fallback below runs only when the service
                // is null or this call throws.
                return await _templateService.RenderTemplateAsync(templateName, data);
            }
            catch (Exception ex)
            {
                // Logged as a warning and not rethrown, so the email still goes out with the
                // hard-coded template.
                _logger.LogWarning(ex, "Failed to render template '{TemplateName}' from database, falling back to hardcoded templates", templateName);
            }
        }

        // Fallback to hardcoded templates
        var template = GetEmailTemplate(templateName);

        // Simple template rendering with model properties
        foreach (var prop in model.GetType().GetProperties())
        {
            // Each value is turned into a string with the current culture and HTML-encoded, with
            // null becoming empty. For example, "Ann & Bo" is inserted as "Ann &amp; Bo". A URL
            // whose query contains "&" is inserted with "&amp;", which HTML parsing of the href
            // reads back as "&".
            var value = Encode(prop.GetValue(model)?.ToString());
            // Inside an interpolated string each doubled brace is one literal brace, so for
            // UserName this pattern is exactly {{UserName}}. A placeholder with no matching
            // property is left as written, and a property with no placeholder changes nothing.
            template = template.Replace($"{{{{{prop.Name}}}}}", value);
        }

        // The result is body HTML only; SendEmailAsync adds the outer layout afterwards.
        return template;
    }

    /// <summary>
    /// Maps a template name to builder-made HTML that still contains {{Name}} placeholders.
    /// Matching is exact and case-sensitive, so "Welcome" does not select the "welcome" arm.
    /// </summary>
    private string GetEmailTemplate(string templateName)
    {
        // Each arm assigns its builder output to the discard and yields that same string. Names
        // not listed fall to the last arm, a single paragraph holding {{Content}}, which is filled
        // only when the model has a property named Content.
        return templateName switch
        {
            "welcome" => _ = new EmailContentBuilder()
                .WithTitle("Welcome to NorraTia!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("Thank you for joining NorraTia. We're excited to help you manage your model railroad collection!")
                .AddButton("Log In", "{{LoginUrl}}")
                .AddParagraph("Get started by adding your first piece of rolling stock.")
                .AddParagraph("Best regards,\nThe NorraTia Team")
                .Build(),

            "email-verification" => _ = new EmailContentBuilder()
                .WithTitle("Verify Your Email Address")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("Thank you for signing up for NorraTia! Please verify your email address by clicking the button below:")
                .AddButton("Verify Email Address", "{{VerificationUrl}}")
                .AddCallout("<strong>Helpful Tips:</strong><br>• This link expires in {{ExpirationHours}} hours<br>• If the button doesn't work, copy and paste the URL: {{VerificationUrl}}<br>• Check spam/junk if you don't see this email", "💡")
                .AddParagraph("If you didn't create an account with NorraTia, you can safely ignore this email.")
                .AddParagraph("Best regards,<br><strong>The NorraTia Team</strong>")
                .Build(),

            "email-confirmation" => _ = new EmailContentBuilder()
                .WithTitle("Confirm Your Email")
                .AddParagraph("Thanks for signing up for NorraTia.")
                .AddParagraph("Please confirm your email address by clicking the button below:")
                .AddButton("Confirm Email", "{{ConfirmationUrl}}")
                .AddParagraph("If you didn't create an account, you can ignore this message.")
                .AddParagraph("Best regards,<br>The NorraTia Team")
                .Build(),

            "password-reset" => _ = new EmailContentBuilder()
                .WithTitle("Password Reset Request")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("We received a request to reset your password. Click the button below to set a new password:")
                .AddButton("Reset Password", "{{ResetUrl}}")
                .AddCallout("<strong>Helpful Tips:</strong><br>• This link expires in {{ExpirationHours}} hours<br>• If the button doesn't work, copy & paste: {{ResetUrl}}<br>• If you didn't request this, ignore this email", "🔐")
                .AddParagraph("Best regards,<br><strong>The NorraTia Team</strong>")
                .Build(),

            "subscription-confirmation" => _ = new EmailContentBuilder()
                .WithTitle("🎉 Subscription Confirmed!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("Great news! Your <strong>{{PlanName}}</strong> subscription is now active.")
                .AddParagraph("You're billed <strong>{{BillingPeriod}}</strong> and have full access to all {{PlanName}} features.")
                .AddCallout("Your founding member pricing is locked in for life. Thank you for being an early supporter!", "🏅")
                .AddButton("Go to Dashboard", "{{DashboardUrl}}")
                .AddParagraph("If you have any questions, just reply to this email.")
                .AddParagraph("Best regards,<br><strong>The NorraTia Team</strong>")
                .Build(),

            "maintenance-reminder" => _ = new EmailContentBuilder()
                .WithTitle("Maintenance Reminder")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("This is a reminder that maintenance is due for:")
                .AddParagraph("<strong>{{ItemName}}</strong>")
                .AddParagraph("Due Date: {{DueDate}}")
                .AddButton("View Details", "{{ItemUrl}}")
                .AddParagraph("Best regards,<br>The NorraTia Team")
                .Build(),

            "welcome-founding-member" => _ = new EmailContentBuilder()
                .WithTitle("Welcome, Founding Member!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("🎉 <strong>Congratulations!</strong> You're one of NorraTia's exclusive founding members.")
                .AddCallout("You are <strong>Founding Member #{{BadgeNumber}} of 500</strong><br>" +
                    "This badge will be displayed on your profile forever, marking you as an early supporter who believed in our vision.", "🏅")
                .AddParagraph("<strong>Your Founding Member Benefits:</strong>")
                .AddList(new[]
                {
                    "10% discount for life on all subscription tiers",
                    "Exclusive founding member badge on your profile",
                    "Early access to new features before general release",
                    "Direct line to the founder (me!) for feedback and support",
                    "Invitation to our private founding members-only community"
                })
                .AddButton("Get Started", "{{LoginUrl}}")
                .AddParagraph("Thank you for being part of this journey. Your support means everything as we build the future of model railroad collection management.")
                .AddParagraph("I'm personally here if you need anything. Just reply to this email.")
                .AddParagraph("Best regards,<br><strong>Sam Porter</strong><br>Founder & CEO, NorraTia")
                .Build(),

            "welcome-regular" => _ = new EmailContentBuilder()
                .WithTitle("Welcome to NorraTia!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("Thank you for joining NorraTia! We're excited to help you catalog, manage, and protect your model railroad collection with the power of AI.")
                .AddParagraph("<strong>Get Started in 3 Easy Steps:</strong>")
                .AddList(new[]
                {
                    "Take photos of your first item (just 6 quick shots)",
                    "Let our AI extract all the details automatically",
                    "Watch your digital collection come to life!"
                })
                .AddButton("Start Cataloging", "{{LoginUrl}}")
                .AddCallout("💡 <strong>Pro Tip:</strong> Use good lighting and a plain background for best AI results. Natural light works great!", "")
                .AddParagraph("Join thousands of collectors who trust NorraTia to manage their collections. We're here to help every step of the way.")
                .AddParagraph("Best regards,<br>The NorraTia Team")
                .Build(),

            "payment-success" => _ = new EmailContentBuilder()
                .WithTitle("Payment Received - Thank You!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("✅ Your payment has been received successfully. Your {{PlanName}} subscription is now active!")
                .AddParagraph("<strong>Payment Details:</strong>")
                .AddParagraph("Amount: <strong>{{Amount}}</strong><br>" +
                    "Payment Date: {{PaymentDate}}<br>" +
                    "Next Billing Date: {{NextBillingDate}}")
                .AddCallout("Your subscription includes:<br>{{SubscriptionFeatures}}", "📦")
                .AddButton("View Receipt", "{{ReceiptUrl}}")
                .AddParagraph("Thank you for supporting NorraTia! If you have any questions about your subscription or billing, we're here to help.")
                .AddParagraph("Best regards,<br>The NorraTia Team")
                .Build(),

            "upgrade-confirmation" => _ = new EmailContentBuilder()
                .WithTitle("Subscription Upgraded!")
                .AddParagraph("Hi {{UserName}},")
                .AddParagraph("🎉 Great news! Your subscription has been upgraded successfully.")
                .AddParagraph("<strong>Upgrade Summary:</strong>")
                .AddParagraph("Previous Plan: <strong>{{OldPlanName}}</strong><br>" +
                    "New Plan: <strong>{{NewPlanName}}</strong><br>" +
                    "Effective Date: {{EffectiveDate}}")
                .AddCallout("Your new {{NewPlanName}} features are now available:<br>{{NewFeatures}}", "✨")
                .AddButton("Explore New Features", "{{DashboardUrl}}")
                .AddParagraph("The difference in subscription cost will be prorated on your next billing date.")
                .AddParagraph("Thank you for growing with NorraTia! Enjoy your expanded features.")
                .AddParagraph("Best regards,<br>The NorraTia Team")
                .Build(),

            _ => _ = new EmailContentBuilder()
                .AddParagraph("{{Content}}")
                .Build()
        };
    }

    /// <summary>
    /// Places the body HTML as given inside a fixed 600-pixel table layout with a header, a content
    /// cell and a footer. The table markup, inline styles, Outlook conditional comments and
    /// dark-mode classes are the usual way to get consistent rendering across email clients.
    /// </summary>
    private string WrapInDefaultTemplate(string content)
    {
        // Header markup passed into the layout below as an interpolation hole.
        var logoHtml = "<h1 style='margin: 0; color: #f2f2f2; font-size: 28px; font-weight: 600; letter-spacing: 0.5px;'>🔍 NorraTia</h1>";

        // In this interpolated verbatim string, literal CSS braces are doubled and attribute
        // quotes are doubled. Only logoHtml, content, the year and _baseUrl are substituted. The
        // footer year is taken from DateTime.UtcNow at send time.
        return $@"
<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <meta charset=""utf-8"">
    <meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <meta name=""x-apple-disable-message-reformatting"">
    <meta name=""color-scheme"" content=""light dark"">
    <meta name=""supported-color-schemes"" content=""light dark"">
    <meta name=""format-detection"" content=""telephone=no, date=no, address=no, email=no"">
    <title>NorraTia</title>
    <!--[if mso]>
    <style type=""text/css"">
        body, table, td {{font-family: Arial, Helvetica, sans-serif !important;}}
    </style>
    <![endif]-->
    <style type=""text/css"">
        /* Reset styles */
        body {{
            margin: 0 !important;
            padding: 0 !important;
            -webkit-text-size-adjust: 100% !important;
            -ms-text-size-adjust: 100% !important;
        }}
        img {{
            display: block;
            border: 0;
            outline: none;
            text-decoration: none;
            -ms-interpolation-mode: bicubic;
        }}
        table, td {{
            mso-table-lspace: 0pt;
            mso-table-rspace: 0pt;
        }}

        /* Dark mode support for Apple Mail, Outlook.com */
        @media (prefers-color-scheme: dark) {{
            .dark-bg {{ background-color: #0a0a0a !important; }}
            .dark-bg-alt {{ background-color: #1a1a1a !important; }}
            .dark-text {{ color: #f2f2f2 !important; }}
            .dark-text-secondary {{ color: #a3a3a3 !important; }}
        }}

        /* Outlook.com dark mode */
        [data-ogsc] .dark-bg {{ background-color: #0a0a0a !important; }}
        [data-ogsc] .dark-bg-alt {{ background-color: #1a1a1a !important; }}
        [data-ogsc] .dark-text {{ color: #f2f2f2 !important; }}

        /* Mobile responsive */
        @media only screen and (max-width: 480px) {{
            .container {{ width: 100% !important; }}
            .content-padding {{ padding: 20px 15px !important; }}
            .header-padding {{ padding: 20px 15px !important; }}
            .footer-padding {{ padding: 20px 15px !important; }}
        }}
    </style>
</head>
<body style=""margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', Arial, sans-serif; background-color: #f5f5f5; -webkit-font-smoothing: antialiased; -moz-osx-font-smoothing: grayscale; min-width: 100%;"">
    <!-- Wrapper table for Outlook -->
    <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" border=""0"" width=""100%"" style=""background-color: #f5f5f5; margin: 0; padding: 0; min-width: 100%;"">
        <tr>
            <td align=""center"" style=""padding: 0;"">
                <!-- Main container - 600px max width -->
                <table role=""presentation"" class=""container"" cellpadding=""0"" cellspacing=""0"" border=""0"" width=""600"" style=""max-width: 600px; margin: 0 auto; background-color: #0a0a0a;"">

                    <!-- Header with Logo -->
                    <tr>
                        <td class=""header-padding dark-bg"" align=""center"" style=""background-color: #0a0a0a; padding: 30px 20px; border-bottom: 3px solid #3b82f6;"">
                            {logoHtml}
                        </td>
                    </tr>

                    <!-- Content Area -->
                    <tr>
                        <td class=""content-padding dark-bg-alt"" style=""background-color: #1a1a1a; padding: 40px 30px;"">
                            <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" border=""0"" width=""100%"">
                                <tr>
                                    <td class=""dark-text"" style=""color: #e5e5e5; font-size: 16px; line-height: 1.6; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', Arial, sans-serif;"">
                                        {content}
                                    </td>
                                </tr>
                            </table>
                        </td>
                    </tr>

                    <!-- Footer -->
                    <tr>
                        <td class=""footer-padding dark-bg"" align=""center"" style=""background-color: #0a0a0a; padding: 28px 30px; border-top: 1px solid #262626;"">
                            <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" border=""0"" width=""100%"">
                                <tr>
                                    <td class=""dark-text-secondary"" align=""center"" style=""color: #737373; font-size: 14px; line-height: 1.5; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', Arial, sans-serif;"">
                                        <p style=""margin: 0 0 10px 0;"">&copy; {DateTime.UtcNow.Year} NorraTia. All rights reserved.</p>
                                        <p style=""margin: 0;"">
                                            <a href=""{_baseUrl}/unsubscribe"" style=""color: #60a5fa; text-decoration: underline;"">Unsubscribe</a> |
                                            <a href=""{_baseUrl}/privacy"" style=""color: #60a5fa; text-decoration: underline;"">Privacy Policy</a>
                                        </p>
                                    </td>
                                </tr>
                            </table>
                        </td>
                    </tr>

                </table>
            </td>
        </tr>
    </table>
</body>
</html>";
    }

    /// <summary>
    /// Produces the plain-text alternative by deleting everything from each '&lt;' to the nearest
    /// following '&gt;'.
    /// </summary>
    private string StripHtml(string html)
    {
        // The lazy .*? keeps each match to one tag, e.g. "<p>Hi <b>Ann</b></p>" becomes "Hi Ann".
        // Entities such as &amp; stay encoded, and line breaks come only from newlines already in
        // the source.
        return System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", string.Empty);
    }

    /// <summary>
    /// HTML-encodes text for insertion into markup and turns null into an empty string, so nullable
    /// values can be passed directly; e.g. "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string Encode(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
    }

    #region Legacy Methods (for backward compatibility)

    /// <summary>
    /// Builds inline HTML instead of using a named template; the date is formatted with the current
    /// culture as a full month name, a two-digit day and a four-digit year.
    /// </summary>
    public async Task SendSubscriptionRenewedEmailAsync(
        string to,
        string planName,
        DateTime nextBillingDate,
        CancellationToken cancellationToken = default)
    {
        var subject = $"Your NorraTia Subscription Has Been Renewed";
        // The management link points at the subscription page under the base URL; the whole
        // fragment is later wrapped in the shared layout.
        var body = $@"
            <h2>Subscription Renewed Successfully</h2>
            <p>Your {planName} subscription has been renewed successfully.</p>
            <p>Next billing date: {nextBillingDate:MMMM dd, yyyy}</p>
            <p>Thank you for continuing to use NorraTia!</p>
            <p>You can manage your subscription at any time from your <a href='{_baseUrl}/app/subscription'>account settings</a>.</p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Inline HTML like the renewal notice; endDate is only displayed and is not compared with the
    /// current time.
    /// </summary>
    public async Task SendSubscriptionCancelledEmailAsync(
        string to,
        string planName,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        var subject = "Your NorraTia Subscription Has Been Cancelled";
        var body = $@"
            <h2>Subscription Cancelled</h2>
            <p>Your {planName} subscription has been cancelled.</p>
            <p>You will continue to have access until {endDate:MMMM dd, yyyy}.</p>
            <p>We're sorry to see you go! If you change your mind, you can reactivate your subscription at any time.</p>
            <p><a href='{_baseUrl}/pricing' class='button'>View Plans</a></p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// daysUntilRenewal is printed in the subject as given and is not derived from renewalDate.
    /// </summary>
    public async Task SendRenewalReminderEmailAsync(
        string to,
        string planName,
        DateTime renewalDate,
        int daysUntilRenewal,
        CancellationToken cancellationToken = default)
    {
        var subject = $"Your NorraTia Subscription Renews in {daysUntilRenewal} Days";
        var body = $@"
            <h2>Subscription Renewal Reminder</h2>
            <p>This is a friendly reminder that your {planName} subscription will renew on {renewalDate:MMMM dd, yyyy}.</p>
            <p>No action is needed if you want to continue enjoying NorraTia.</p>
            <p>If you need to update your payment method or make changes to your subscription, you can do so from your <a href='{_baseUrl}/app/subscription'>account settings</a>.</p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    #endregion

    /// <summary>
    /// The five-minute expiry is fixed wording in the body and is not read from any value.
    /// </summary>
    public async Task SendMfaCodeEmailAsync(string to, string code, CancellationToken cancellationToken = default)
    {
        var subject = "Your NorraTia Security Code";
        var body = $@"
            <h2>Security Code</h2>
            <p>Your security code is:</p>
            <p style='font-size: 24px; font-weight: bold; padding: 15px; background: #f3f4f6; border-radius: 8px; text-align: center;'>{code}</p>
            <p>This code will expire in 5 minutes.</p>
            <p>If you didn't request this code, please secure your account immediately.</p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sends a password reset email with a reset URL
    /// </summary>
    /// <param name="to">The recipient email address</param>
    /// <param name="userName">The user's display name</param>
    /// <param name="resetUrl">The full URL to reset the password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task SendPasswordResetEmailAsync(string to, string userName, string resetUrl, CancellationToken cancellationToken = default)
    {
        // ExpirationHours is fixed here as the string "2" rather than taken from an argument; the
        // "password-reset" fallback prints it inside its tips callout.
        var model = new
        {
            UserName = userName,
            ResetUrl = resetUrl,
            ExpirationHours = "2"
        };

        // Goes through the template overload, so the template service renders this first and the
        // builder template is used only when it is unavailable or fails.
        await SendEmailAsync(to, "Reset Your NorraTia Password", "password-reset", model, cancellationToken);
    }

    /// <summary>
    /// Sends an email confirmation email with a confirmation URL
    /// </summary>
    /// <param name="to">The recipient email address</param>
    /// <param name="confirmationUrl">The full URL to confirm the email</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task SendEmailConfirmationAsync(string to, string confirmationUrl, CancellationToken cancellationToken = default)
    {
        // Inline HTML with a fixed 48-hour expiry text; confirmationUrl is used in the href as
        // supplied.
        var subject = "Confirm Your NorraTia Email Address";
        var body = $@"
            <h2>Confirm Your Email</h2>
            <p>Please confirm your email address by clicking the link below:</p>
            <p><a href='{confirmationUrl}' class='button'>Confirm Email</a></p>
            <p>This link will expire in 48 hours.</p>
            <p>If you didn't create an account with NorraTia, please ignore this email.</p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sends a welcome email to a newly registered user
    /// </summary>
    /// <param name="to">The recipient email address</param>
    /// <param name="userName">The user's display name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task SendWelcomeEmailAsync(string to, string userName, CancellationToken cancellationToken = default)
    {
        // The login link is built from the base URL; the fallback "welcome" template fills
        // {{LoginUrl}} with it.
        var model = new
        {
            UserName = userName,
            LoginUrl = $"{_baseUrl}/auth/login"
        };

        await SendEmailAsync(to, "Welcome to NorraTia!", "welcome", model, cancellationToken);
    }

    /// <summary>
    /// lockoutMinutes is only printed; the reset link is the fixed forgot-password page under the
    /// base URL.
    /// </summary>
    public async Task SendAccountLockedEmailAsync(string to, int lockoutMinutes, CancellationToken cancellationToken = default)
    {
        var subject = "Account Temporarily Locked";
        var body = $@"
            <h2>Account Security Alert</h2>
            <p>Your account has been temporarily locked due to multiple failed login attempts.</p>
            <p>For your security, you will not be able to log in for the next {lockoutMinutes} minutes.</p>
            <p>If this wasn't you, please reset your password once the lockout period expires.</p>
            <p><a href='{_baseUrl}/auth/forgot-password'>Reset Password</a></p>";

        await SendEmailAsync(to, subject, body, isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Inviter and organization names pass through Encode because they sit inside markup; the
    /// subject uses the raw name, since it is a header rather than HTML.
    /// </summary>
    public async Task SendOrganizationInviteEmailAsync(string to, string organizationName, string inviterName, string inviteUrl, CancellationToken cancellationToken = default)
    {
        var subject = $"You've been invited to join {organizationName} on NorraTia";
        var content = new EmailContentBuilder()
            .WithTitle("Organization Invitation")
            .AddParagraph($"{Encode(inviterName)} has invited you to join <strong>{Encode(organizationName)}</strong> on NorraTia.")
            .AddParagraph("Click the button below to accept the invitation:")
            .AddButton("Accept Invitation", inviteUrl)
            .AddParagraph("This invitation will expire in 7 days.");

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The reason is passed through Encode before it goes into the paragraph; the button always
    /// leads to the billing page under the base URL.
    /// </summary>
    public async Task SendPaymentFailedEmailAsync(string to, string reason, CancellationToken cancellationToken = default)
    {
        var subject = "Payment Failed - Action Required";
        var content = new EmailContentBuilder()
            .WithTitle("Payment Failed")
            .AddParagraph("We were unable to process your payment for NorraTia.")
            .AddParagraph($"Reason: {Encode(reason)}")
            .AddParagraph("Please update your payment method to continue using NorraTia without interruption.")
            .AddButton("Update Payment Method", $"{_baseUrl}/app/subscription/billing")
            .AddCallout("Your subscription will be suspended if payment is not received within 7 days.", "⚠️");

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// daysRemaining appears in both the subject and the body exactly as given.
    /// </summary>
    public async Task SendTrialExpiringEmailAsync(string to, int daysRemaining, CancellationToken cancellationToken = default)
    {
        var subject = $"Your NorraTia Trial Expires in {daysRemaining} Days";
        var content = new EmailContentBuilder()
            .WithTitle("Trial Expiring Soon")
            .AddParagraph($"Your free trial of NorraTia will expire in {daysRemaining} days.")
            .AddParagraph("Don't lose access to your inventory! Upgrade to a paid plan to continue using all features.")
            .AddButton("View Plans", $"{_baseUrl}/pricing")
            .AddParagraph("Thank you for trying NorraTia!");

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendFoundingMemberWelcomeEmailAsync(string to, string userName, int badgeNumber, CancellationToken cancellationToken = default)
    {
        // badgeNumber is turned into a string, so the fallback fills {{BadgeNumber}} with it, e.g.
        // 42 gives "Founding Member #42 of 500".
        var model = new
        {
            UserName = userName,
            BadgeNumber = badgeNumber.ToString(),
            LoginUrl = $"{_baseUrl}/auth/login"
        };

        await SendEmailAsync(to, "Welcome, Founding Member! 🏅", "welcome-founding-member", model, cancellationToken);
    }

    /// <summary>
    /// Same model shape as SendWelcomeEmailAsync but selects the "welcome-regular" template.
    /// </summary>
    public async Task SendRegularWelcomeEmailAsync(string to, string userName, CancellationToken cancellationToken = default)
    {
        var model = new
        {
            UserName = userName,
            LoginUrl = $"{_baseUrl}/auth/login"
        };

        await SendEmailAsync(to, "Welcome to NorraTia!", "welcome-regular", model, cancellationToken);
    }

    public async Task SendPaymentSuccessEmailAsync(string to, string userName, string planName, string amount,
        string paymentDate, string nextBillingDate, string subscriptionFeatures, CancellationToken cancellationToken = default)
    {
        // All display values arrive already formatted as strings; only the receipt link is built
        // here, from the base URL.
        var model = new
        {
            UserName = userName,
            PlanName = planName,
            Amount = amount,
            PaymentDate = paymentDate,
            NextBillingDate = nextBillingDate,
            SubscriptionFeatures = subscriptionFeatures,
            ReceiptUrl = $"{_baseUrl}/app/subscription/billing"
        };

        await SendEmailAsync(to, "Payment Received - Thank You!", "payment-success", model, cancellationToken);
    }

    public async Task SendUpgradeConfirmationEmailAsync(string to, string userName, string oldPlanName, string newPlanName,
        string effectiveDate, string newFeatures, CancellationToken cancellationToken = default)
    {
        // The dashboard link is built from the base URL; the subject repeats the new plan name,
        // e.g. "Subscription Upgraded to Pro!".
        var model = new
        {
            UserName = userName,
            OldPlanName = oldPlanName,
            NewPlanName = newPlanName,
            EffectiveDate = effectiveDate,
            NewFeatures = newFeatures,
            DashboardUrl = $"{_baseUrl}/dashboard"
        };

        await SendEmailAsync(to, $"Subscription Upgraded to {newPlanName}!", "upgrade-confirmation", model, cancellationToken);
    }

    public async Task SendTrialExpiredEmailAsync(string to, string planName, DateTime trialEndDate, CancellationToken cancellationToken = default)
    {
        // The date is preformatted with the current culture as a full month name, an unpadded day
        // and a year, so both renderers receive a string rather than a DateTime.
        var model = new
        {
            PlanName = planName,
            TrialEndDate = trialEndDate.ToString("MMMM d, yyyy"),
            UpgradeUrl = $"{_baseUrl}/pricing"
        };

        await SendEmailAsync(to, "Your NorraTia Trial Has Expired", "trial-expired", model, cancellationToken);
    }

    public async Task SendTrialConvertedToPaidEmailAsync(string to, string planName, string billingInterval, DateTime nextBillingDate, string amount, CancellationToken cancellationToken = default)
    {
        // Like the trial-expired model, the date is turned into a string here so that no renderer
        // has to format it.
        var model = new
        {
            PlanName = planName,
            BillingInterval = billingInterval,
            NextBillingDate = nextBillingDate.ToString("MMMM d, yyyy"),
            Amount = amount,
            DashboardUrl = $"{_baseUrl}/dashboard"
        };

        await SendEmailAsync(to, "Your NorraTia Trial Has Converted to a Paid Subscription", "trial-converted-to-paid", model, cancellationToken);
    }

    public async Task SendTrialDowngradedToFreeEmailAsync(string to, string trialPlanName, string freePlanName, int maxItems, CancellationToken cancellationToken = default)
    {
        // maxItems is turned into a string, so the template service and the fallback both see text
        // such as "25".
        var model = new
        {
            TrialPlanName = trialPlanName,
            FreePlanName = freePlanName,
            MaxItems = maxItems.ToString(),
            UpgradeUrl = $"{_baseUrl}/pricing",
            DashboardUrl = $"{_baseUrl}/dashboard"
        };

        await SendEmailAsync(to, "Your NorraTia Trial Has Ended - Free Plan Active", "trial-downgraded-to-free", model, cancellationToken);
    }

    /// <summary>
    /// Sends a price drop alert email to a user about a wishlist item they've been tracking.
    /// </summary>
    /// <param name="to">Recipient email address</param>
    /// <param name="itemName">Name of the item</param>
    /// <param name="manufacturer">Manufacturer name</param>
    /// <param name="modelNumber">Model number</param>
    /// <param name="scale">Scale (HO, N, etc.)</param>
    /// <param name="estimatedPrice">User's target/estimated price</param>
    /// <param name="currentPrice">Current market price that triggered alert</param>
    /// <param name="savingsAmount">Amount saved</param>
    /// <param name="savingsPercentage">Percentage savings</param>
    /// <param name="source">Where the price was observed</param>
    /// <param name="observedAt">When the price was observed</param>
    /// <param name="wishlistItemId">ID of the wishlist item</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the send operation</returns>
    public async Task SendWishlistPriceAlertEmailAsync(
        string to,
        string itemName,
        string? manufacturer,
        string? modelNumber,
        string? scale,
        decimal estimatedPrice,
        decimal currentPrice,
        decimal savingsAmount,
        decimal savingsPercentage,
        string? source,
        DateTime observedAt,
        Guid wishlistItemId,
        CancellationToken cancellationToken = default)
    {
        // Null optional fields become empty strings, or a default source label, so the template
        // service still receives them as keys; it drops null properties. Prices stay decimals and
        // ObservedAt stays a DateTime, leaving their formatting to whichever renderer runs.
        var model = new
        {
            ItemName = itemName,
            Manufacturer = manufacturer ?? string.Empty,
            ModelNumber = modelNumber ?? string.Empty,
            Scale = scale ?? string.Empty,
            EstimatedPrice = estimatedPrice,
            CurrentPrice = currentPrice,
            SavingsAmount = savingsAmount,
            SavingsPercentage = savingsPercentage,
            Source = source ?? "Market Observation",
            ObservedAt = observedAt,
            ItemUrl = $"{_baseUrl}/app/wishlist/{wishlistItemId}",
            UnsubscribeUrl = $"{_baseUrl}/app/settings/notifications"
        };

        // The C format uses the current culture's currency symbol and decimals, e.g. 45.5 becomes
        // "$45.50" under an en-US culture.
        var subject = $"Price Drop Alert: {itemName} is now {currentPrice:C}";

        await SendEmailAsync(to, subject, "wishlist-price-alert", model, cancellationToken);
    }

    /// <summary>
    /// Sends a weekly valuation summary email.
    /// </summary>
    /// <param name="to">Recipient email address</param>
    /// <param name="organizationName">Name of the organization</param>
    /// <param name="itemsValued">Number of items that were successfully valued</param>
    /// <param name="itemsSkipped">Number of items that were skipped</param>
    /// <param name="errors">Number of errors encountered</param>
    /// <param name="previousValue">Previous total collection value</param>
    /// <param name="newValue">New total collection value</param>
    /// <param name="appreciationAmount">Dollar change in value</param>
    /// <param name="appreciationPercent">Percentage change in value</param>
    /// <param name="processedAt">When valuations were processed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the send operation</returns>
    public async Task SendValuationSummaryEmailAsync(
        string to,
        string organizationName,
        int itemsValued,
        int itemsSkipped,
        int errors,
        decimal previousValue,
        decimal newValue,
        decimal appreciationAmount,
        decimal appreciationPercent,
        DateTime processedAt,
        CancellationToken cancellationToken = default)
    {
        // All three trend values depend on the sign of appreciationAmount, and zero counts as an
        // increase, giving "increased", 📈 and a '+' prefix.
        var trendDirection = appreciationAmount >= 0 ? "increased" : "decreased";
        var trendIcon = appreciationAmount >= 0 ? "📈" : "📉";
        var trendPrefix = appreciationAmount >= 0 ? "+" : "";

        // Percentages show one decimal place and money two, with culture grouping. For example,
        // amount 250 and percent 3.456 give the change line "+$250.00 (+3.5%)", and a new value of
        // 1234.5 shows as "$1,234.50" under an en-US culture.
        var content = new EmailContentBuilder()
            .WithTitle($"{trendIcon} Weekly Valuation Update")
            .AddParagraph($"Great news! We've updated the valuations for <strong>{Encode(organizationName)}</strong>.")
            .AddCallout($"Your collection value has {trendDirection} by <strong>{trendPrefix}{appreciationPercent:N1}%</strong>", trendIcon)
            .AddParagraph($"<strong>Summary:</strong>")
            .AddParagraph($"• Items valued: <strong>{itemsValued}</strong>")
            .AddParagraph($"• Items skipped: {itemsSkipped}")
            .AddParagraph($"• Errors: {errors}")
            .AddParagraph($"<br/><strong>Collection Value:</strong>")
            .AddParagraph($"• Previous: <strong>${previousValue:N2}</strong>")
            .AddParagraph($"• Current: <strong>${newValue:N2}</strong>")
            .AddParagraph($"• Change: <strong>{trendPrefix}${Math.Abs(appreciationAmount):N2}</strong> ({trendPrefix}{appreciationPercent:N1}%)")
            .AddButton("View Valuations", $"{_baseUrl}/app/reports/valuations")
            .AddParagraph($"<small>Processed on {processedAt:MMMM d, yyyy} at {processedAt:h:mm tt} UTC</small>");

        // The subject carries the same icon, prefix and one-decimal percent as the callout, with
        // the organization name left unencoded because a header is not HTML.
        var subject = $"{trendIcon} Weekly Valuation: {trendPrefix}{appreciationPercent:N1}% for {organizationName}";

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sends sample emails for a set of templates to the specified recipient.
    /// Useful for testing email rendering and verifying template configuration.
    /// </summary>
    /// <param name="to">Recipient email address</param>
    /// <param name="ct">Cancellation token</param>
    public async Task SendAllTemplatesPreviewAsync(string to, CancellationToken ct = default)
    {
        // Sends the eight samples one after another with fixed demo values. The first failure
        // stops the remaining ones and is only logged as a warning, so the caller always sees the
        // task complete normally.
        try
        {
            // The sample sequence runs through the template-based welcome and reset paths first,
            // then the inline-HTML and builder-based ones.
            await SendWelcomeEmailAsync(to, "Railfan", ct);
            await SendPasswordResetEmailAsync(to, "Railfan", $"{_baseUrl}/auth/reset?token=demo", ct);
            await SendEmailConfirmationAsync(to, $"{_baseUrl}/auth/confirm?token=demo", ct);
            await SendSubscriptionRenewedEmailAsync(to, "Pro", DateTime.UtcNow.AddMonths(1), ct);
            await SendSubscriptionCancelledEmailAsync(to, "Pro", DateTime.UtcNow.AddDays(14), ct);
            await SendRenewalReminderEmailAsync(to, "Pro", DateTime.UtcNow.AddDays(5), 5, ct);
            await SendPaymentFailedEmailAsync(to, "Card declined", ct);
            await SendTrialExpiringEmailAsync(to, 3, ct);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the caller cannot tell from the result how
            // many samples went out.
            _logger.LogWarning(ex, "Failed sending one or more preview emails");
        }
    }

    /// <summary>
    /// Feeds RenderTemplateAsync's template-service keys. It lowercases the first character and
    /// puts an underscore before each later uppercase letter, so "NextBillingDate" becomes
    /// "next_billing_date".
    /// </summary>
    private static string ToSnakeCase(string str)
    {
        // Null or empty input is returned unchanged, so the str[0] access below only runs on at
        // least one character.
        if (string.IsNullOrEmpty(str)) return str;

        var sb = new System.Text.StringBuilder();
        sb.Append(char.ToLower(str[0]));

        for (int i = 1; i < str.Length; i++)
        {
            // Each capital is handled alone, so a run of capitals is split letter by letter, e.g.
            // "URL" becomes "u_r_l"; digits and existing underscores pass through unchanged.
            if (char.IsUpper(str[i]))
            {
                sb.Append('_');
                sb.Append(char.ToLower(str[i]));
            }
            else
            {
                sb.Append(str[i]);
            }
        }

        return sb.ToString();
    }

    public async Task SendBlogPostNotificationEmailAsync(
        string to,
        string postTitle,
        string postSummary,
        string postSlug,
        string authorName,
        string category,
        string unsubscribeToken,
        CancellationToken cancellationToken = default)
    {
        // The article link is the slug appended under /blog/ on the base URL.
        var postUrl = $"{_baseUrl}/blog/{postSlug}";

        // Title, author and category pass through Encode before reaching the builder; postSummary
        // is handed to AddParagraph as received.
        var content = new EmailContentBuilder()
            .WithTitle("📰 New on the NorraTia Blog")
            .AddParagraph($"<strong>{Encode(postTitle)}</strong>")
            .AddParagraph($"<em>By {Encode(authorName)} • {Encode(category)}</em>")
            .AddParagraph(postSummary)
            .AddButton("Read Full Article", postUrl)
            .AddParagraph($"<small>You're receiving this because you subscribed to NorraTia blog updates.</small>");

        var subject = $"New Post: {postTitle}";

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendBlogDigestEmailAsync(
        string to,
        IEnumerable<BlogDigestItem> posts,
        string unsubscribeToken,
        CancellationToken cancellationToken = default)
    {
        // Materialized once, so the count checks, the loop and the first-title lookup all see the
        // same items.
        var postList = posts.ToList();

        // An empty digest returns without sending and without logging.
        if (!postList.Any())
        {
            return; // No posts to send
        }

        var content = new EmailContentBuilder()
            .WithTitle("📬 Your Weekly NorraTia Digest");

        // The intro line and the subject both depend on the count. One post puts its title in the
        // subject; three posts give "Weekly Digest: 3 New Articles".
        if (postList.Count == 1)
        {
            content.AddParagraph("Here's what's new this week:");
        }
        else
        {
            content.AddParagraph($"Here are {postList.Count} new articles from this week:");
        }

        foreach (var post in postList)
        {
            // One styled card per post, linking to its slug under /blog/ and showing the publish
            // date as an abbreviated month and day.
            content.AddParagraph($@"
                <div style='margin: 20px 0; padding: 15px; background: #262626; border-radius: 8px;'>
                    <strong style='font-size: 16px;'><a href='{_baseUrl}/blog/{post.Slug}' style='color: #60a5fa; text-decoration: none;'>{Encode(post.Title)}</a></strong>
                    <br/><small style='color: #a3a3a3;'>By {Encode(post.AuthorName)} • {Encode(post.Category)} • {post.PublishedAt:MMM d}</small>
                    <p style='margin: 10px 0 0; color: #d4d4d4;'>{post.Summary}</p>
                </div>");
        }

        // The button and footer go after all the cards, so they appear once at the end.
        content.AddButton("Visit the Blog", $"{_baseUrl}/blog")
            .AddParagraph($"<small>You're receiving this weekly digest because you subscribed to NorraTia updates.</small>");

        var subject = postList.Count == 1
            ? $"Weekly Digest: {postList[0].Title}"
            : $"Weekly Digest: {postList.Count} New Articles";

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendNewsletterWelcomeEmailAsync(
        string to,
        string name,
        string unsubscribeToken,
        CancellationToken cancellationToken = default)
    {
        // The token is placed in the path as given, e.g. a token abc gives
        // "{_baseUrl}/unsubscribe/abc".
        var unsubscribeUrl = $"{_baseUrl}/unsubscribe/{unsubscribeToken}";
        // A blank or whitespace name gets a generic greeting; any other name is encoded into "Hi
        // {name}!".
        var greeting = string.IsNullOrWhiteSpace(name) ? "Hi there!" : $"Hi {Encode(name)}!";

        var content = new EmailContentBuilder()
            .WithTitle("Welcome to the NorraTia Newsletter! 🚂")
            .AddParagraph(greeting)
            .AddParagraph("Thank you for subscribing to the NorraTia newsletter!")
            .AddParagraph("You'll receive:")
            .AddList(new[]
            {
                "New blog posts and articles",
                "Product updates and new features",
                "Tips and tutorials for model railroading",
                "Industry news and trends"
            })
            .AddButton("Explore the Blog", $"{_baseUrl}/blog")
            .AddParagraph($"<small>Don't want these emails? <a href='{unsubscribeUrl}' style='color: #60a5fa;'>Unsubscribe</a></small>");

        await SendEmailAsync(to, "Welcome to the NorraTia Newsletter!", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    // ============================================
    // Bug Report Email Methods
    // ============================================

    public async Task SendBugReportConfirmationEmailAsync(
        string to,
        string userName,
        string bugTitle,
        string publicId,
        string severity,
        CancellationToken cancellationToken = default)
    {
        // The public ID is placed in the tracking link as given and is also shown, encoded, in the
        // callout below.
        var viewUrl = $"{_baseUrl}/app/feedback/bug/{publicId}";
        // Matched after lowercasing, so "HIGH" and "high" map alike. Any value other than
        // critical, high or medium, including "low" or an unknown word, gets the green color.
        var severityColor = severity.ToLower() switch
        {
            "critical" => "#ef4444",
            "high" => "#f97316",
            "medium" => "#eab308",
            _ => "#22c55e"
        };

        // Severity is shown uppercased and encoded, in the color chosen above.
        var content = new EmailContentBuilder()
            .WithTitle("Bug Report Received")
            .AddParagraph($"Hi {Encode(userName)},")
            .AddParagraph("Thank you for reporting this issue. We've received your bug report and our team will review it shortly.")
            .AddCallout($@"
                <strong>Report ID:</strong> {Encode(publicId)}<br/>
                <strong>Title:</strong> {Encode(bugTitle)}<br/>
                <strong>Severity:</strong> <span style='color: {severityColor}; font-weight: bold;'>{Encode(severity.ToUpper())}</span>
            ", "🐛")
            .AddParagraph("You can track the status of your report using the button below:")
            .AddButton("Track Bug Report", viewUrl)
            .AddParagraph("<small>You'll receive updates when the status of your report changes.</small>");

        await SendEmailAsync(to, $"Bug Report Received: {bugTitle}", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendBugReportStatusUpdateEmailAsync(
        string to,
        string userName,
        string bugTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminNote,
        CancellationToken cancellationToken = default)
    {
        var viewUrl = $"{_baseUrl}/app/feedback/bug/{publicId}";
        // The status is lowercased and compared with snake_case values such as "in_progress";
        // anything unlisted gets the generic note icon.
        var statusIcon = newStatus.ToLower() switch
        {
            "resolved" or "closed" => "✅",
            "in_progress" => "🔧",
            "triaged" => "📋",
            "duplicate" => "🔄",
            "wont_fix" => "⏸️",
            _ => "📝"
        };

        // The callout shows the old status as given and the new one uppercased, both encoded.
        var content = new EmailContentBuilder()
            .WithTitle($"{statusIcon} Bug Report Status Updated")
            .AddParagraph($"Hi {Encode(userName)},")
            .AddParagraph($"The status of your bug report has been updated.")
            .AddCallout($@"
                <strong>Report ID:</strong> {Encode(publicId)}<br/>
                <strong>Title:</strong> {Encode(bugTitle)}<br/>
                <strong>Status:</strong> {Encode(oldStatus)} → <strong>{Encode(newStatus.ToUpper())}</strong>
            ", statusIcon);

        // The heading and the note callout are added only for a non-blank note, so blank notes
        // leave no empty section.
        if (!string.IsNullOrWhiteSpace(adminNote))
        {
            content.AddParagraph("<strong>Note from our team:</strong>")
                   .AddCallout(adminNote, "💬");
        }

        // Added after the optional note, so the button always follows the note section.
        content.AddButton("View Full Details", viewUrl);

        // Same lowercased comparison as the icon switch; only resolved or closed reports get the
        // thank-you line, placed below the button.
        if (newStatus.ToLower() is "resolved" or "closed")
        {
            content.AddParagraph("Thank you for helping us improve NorraTia!");
        }

        await SendEmailAsync(to, $"Bug Report Updated: {bugTitle}", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    // ============================================
    // Feature Request Email Methods
    // ============================================

    public async Task SendFeatureRequestConfirmationEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string category,
        CancellationToken cancellationToken = default)
    {
        // Two links: the request's own page, and the board reached by the plain link near the end.
        var viewUrl = $"{_baseUrl}/app/feedback/feature/{publicId}";
        var boardUrl = $"{_baseUrl}/app/feature-board";

        var content = new EmailContentBuilder()
            .WithTitle("Feature Request Submitted")
            .AddParagraph($"Hi {Encode(userName)},")
            .AddParagraph("Thank you for sharing your idea! Your feature request has been submitted and is now visible on our public feature board.")
            .AddCallout($@"
                <strong>Request ID:</strong> {Encode(publicId)}<br/>
                <strong>Title:</strong> {Encode(featureTitle)}<br/>
                <strong>Category:</strong> {Encode(category)}
            ", "💡")
            .AddParagraph("Other users can now vote on your request to help us prioritize features.")
            .AddButton("View Your Request", viewUrl)
            .AddParagraph($"<a href='{boardUrl}' style='color: #60a5fa;'>Browse all feature requests →</a>")
            .AddParagraph("<small>You'll receive updates when the status of your request changes.</small>");

        await SendEmailAsync(to, $"Feature Request Submitted: {featureTitle}", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendFeatureRequestStatusUpdateEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminResponse,
        CancellationToken cancellationToken = default)
    {
        var viewUrl = $"{_baseUrl}/app/feedback/feature/{publicId}";
        // Lowercased match against the feature workflow's snake_case statuses; unlisted statuses
        // get the generic note icon.
        var statusIcon = newStatus.ToLower() switch
        {
            "planned" => "📅",
            "in_progress" => "🔨",
            "shipped" => "🚀",
            "under_review" => "🔍",
            "declined" => "⏸️",
            _ => "📝"
        };

        var content = new EmailContentBuilder()
            .WithTitle($"{statusIcon} Feature Request Status Updated")
            .AddParagraph($"Hi {Encode(userName)},")
            .AddParagraph("Great news! The status of your feature request has been updated.")
            .AddCallout($@"
                <strong>Request ID:</strong> {Encode(publicId)}<br/>
                <strong>Title:</strong> {Encode(featureTitle)}<br/>
                <strong>Status:</strong> {Encode(oldStatus)} → <strong>{Encode(newStatus.ToUpper())}</strong>
            ", statusIcon);

        // Added only for a non-blank response, following the same pattern as bug-report notes.
        if (!string.IsNullOrWhiteSpace(adminResponse))
        {
            content.AddParagraph("<strong>Response from our team:</strong>")
                   .AddCallout(adminResponse, "💬");
        }

        content.AddButton("View Full Details", viewUrl);

        await SendEmailAsync(to, $"Feature Request Updated: {featureTitle}", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    public async Task SendFeatureShippedEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default)
    {
        // The "Try It Now" button goes to the dashboard rather than to the request page; publicId
        // only appears in the callout.
        var dashboardUrl = $"{_baseUrl}/dashboard";

        var content = new EmailContentBuilder()
            .WithTitle("🚀 Your Feature Request Has Shipped!")
            .AddParagraph($"Hi {Encode(userName)},")
            .AddParagraph("We're excited to let you know that a feature you requested is now live!")
            .AddCallout($@"
                <strong>{Encode(featureTitle)}</strong><br/>
                <small>Request ID: {Encode(publicId)}</small>
            ", "🎉");

        // The release-notes heading and paragraph appear only when notes are non-blank.
        if (!string.IsNullOrWhiteSpace(releaseNotes))
        {
            content.AddParagraph("<strong>What's included:</strong>")
                   .AddParagraph(releaseNotes);
        }

        content.AddButton("Try It Now", dashboardUrl)
               .AddParagraph("Thank you for helping shape NorraTia! Your feedback makes our product better for everyone.")
               .AddParagraph($"<small>Keep the ideas coming - visit our <a href='{_baseUrl}/app/feature-board' style='color: #60a5fa;'>feature board</a> to see what's next.</small>");

        await SendEmailAsync(to, $"🚀 Feature Shipped: {featureTitle}", content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }

    // --- Admin Alert Methods ---

    public async Task SendCriticalBugAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        string bugTitle,
        string publicId,
        string severity,
        string reportedBy,
        string? pageUrl,
        CancellationToken cancellationToken = default)
    {
        // The admin review link uses the public ID as a path segment.
        var adminUrl = $"{_baseUrl}/app/admin/bug-reports/{publicId}";

        // Built once for all recipients. The page line is omitted when pageUrl is blank and
        // encoded otherwise.
        var content = new EmailContentBuilder()
            .WithTitle("🚨 Critical Bug Report Alert")
            .AddCallout($@"
                <strong style='color: #ef4444;'>SEVERITY: {Encode(severity.ToUpper())}</strong><br/>
                A new critical bug has been reported and requires immediate attention.
            ", "⚠️")
            .AddParagraph($@"
                <strong>Report ID:</strong> {Encode(publicId)}<br/>
                <strong>Title:</strong> {Encode(bugTitle)}<br/>
                <strong>Reported by:</strong> {Encode(reportedBy)}<br/>
                {(string.IsNullOrWhiteSpace(pageUrl) ? "" : $"<strong>Page:</strong> {Encode(pageUrl)}")}
            ")
            .AddButton("Review Bug Report", adminUrl)
            .AddParagraph("<small>This alert was sent because this bug was marked as critical or high severity.</small>");

        var subject = $"🚨 CRITICAL BUG: {bugTitle}";

        // Sends one admin at a time, calling Build again for each. An exception from a send ends
        // the loop, so admins later in the sequence receive nothing.
        foreach (var email in adminEmails)
        {
            await SendEmailAsync(email, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
        }
    }

    public async Task SendHighVoteFeatureAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        string featureTitle,
        string publicId,
        int totalVotes,
        decimal weightedScore,
        CancellationToken cancellationToken = default)
    {
        var adminUrl = $"{_baseUrl}/app/admin/feature-requests/{publicId}";

        // The weighted score is shown with one decimal place, e.g. 87.25 as "87.3" under a culture
        // with period decimals.
        var content = new EmailContentBuilder()
            .WithTitle("📈 High-Demand Feature Alert")
            .AddParagraph($"A feature request has reached a significant voting milestone and may warrant prioritization.")
            .AddCallout($@"
                <strong>{Encode(featureTitle)}</strong><br/>
                <strong>Total Votes:</strong> {totalVotes}<br/>
                <strong>Weighted Score:</strong> {weightedScore:N1}<br/>
                <small>Request ID: {Encode(publicId)}</small>
            ", "🔥")
            .AddButton("Review Feature Request", adminUrl)
            .AddParagraph("<small>Weighted score factors in subscriber tier (higher MRR = higher weight).</small>");

        // The subject carries the raw title and vote count, e.g. "(120 votes)".
        var subject = $"📈 High-Demand Feature: {featureTitle} ({totalVotes} votes)";

        foreach (var email in adminEmails)
        {
            await SendEmailAsync(email, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
        }
    }

    public async Task SendNpsScoreAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        decimal currentNpsScore,
        decimal previousNpsScore,
        int responseCount,
        string alertType,
        CancellationToken cancellationToken = default)
    {
        var analyticsUrl = $"{_baseUrl}/app/admin/feedback-analytics";
        // For example, 42.5 and 45 give -2.5, shown as "-2.5" with its own minus sign. A zero or
        // positive change gets an explicit '+', e.g. "+3.0".
        var change = currentNpsScore - previousNpsScore;
        var changeText = change >= 0 ? $"+{change:N1}" : $"{change:N1}";

        // alertType is lowercased and picks the title, callout icon and message together. Unknown
        // types get a neutral update, and the title doubles as the subject below.
        var (title, icon, message) = alertType.ToLower() switch
        {
            "low_score" => ("⚠️ NPS Score Alert: Low Score", "⚠️", $"Your NPS score has dropped below the recommended threshold of 0. This may indicate customer satisfaction issues that need attention."),
            "significant_drop" => ("📉 NPS Score Alert: Significant Drop", "📉", $"Your NPS score has dropped significantly ({changeText} points). Review recent feedback to identify potential issues."),
            "milestone" => ("🎉 NPS Score Alert: Milestone Reached", "🎉", $"Congratulations! Your NPS score has reached a new milestone. Keep up the great work!"),
            _ => ("📊 NPS Score Update", "📊", $"Here's your latest NPS score update.")
        };

        // 50 or above is green, 0 up to 50 is yellow and below 0 is red; e.g. 12 is yellow.
        var scoreColor = currentNpsScore >= 50 ? "#22c55e" : currentNpsScore >= 0 ? "#eab308" : "#ef4444";

        var content = new EmailContentBuilder()
            .WithTitle(title)
            .AddParagraph(message)
            .AddCallout($@"
                <div style='text-align: center;'>
                    <span style='font-size: 48px; font-weight: bold; color: {scoreColor};'>{currentNpsScore:N1}</span>
                    <br/>
                    <span style='color: {(change >= 0 ? "#22c55e" : "#ef4444")};'>{changeText} from previous</span>
                    <br/>
                    <small>Based on {responseCount} responses</small>
                </div>
            ", icon)
            .AddButton("View Analytics Dashboard", analyticsUrl)
            .AddParagraph("<small>NPS ranges: Detractors (0-6), Passives (7-8), Promoters (9-10)</small>");

        // The subject is the title picked by the alert-type switch.
        foreach (var email in adminEmails)
        {
            await SendEmailAsync(email, title, content.Build(), isHtml: true, cancellationToken: cancellationToken);
        }
    }

    public async Task SendDppConfigurationAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        IEnumerable<DppConfigurationProblemDto> problems,
        CancellationToken cancellationToken = default)
    {
        // Materialized once for the count and the row building; an empty list returns before any
        // email is built.
        var problemList = problems.ToList();
        if (!problemList.Any()) return;

        var dppSettingsUrl = $"{_baseUrl}/app/admin/dpp/system";
        // Builds one table row per problem and concatenates them with no separator into the tbody
        // below.
        var problemsTableRows = string.Join("", problemList.Select(p => $@"
            <tr>
                <td style='padding: 8px; border: 1px solid #e5e7eb;'><strong>{p.Platform}</strong></td>
                <td style='padding: 8px; border: 1px solid #e5e7eb;'>{p.ProblemType}</td>
                <td style='padding: 8px; border: 1px solid #e5e7eb;'>{p.Message}</td>
            </tr>
        "));

        var content = new EmailContentBuilder()
            .WithTitle("⚠️ DPP OAuth Configuration Alert")
            .AddCallout($@"
                <strong style='color: #ef4444;'>ACTION REQUIRED</strong><br/>
                The daily DPP configuration health check found {problemList.Count} problem(s) that need attention.
            ", "⚠️")
            .AddParagraph($@"
                <table style='width: 100%; border-collapse: collapse; margin: 16px 0;'>
                    <thead>
                        <tr style='background-color: #f3f4f6;'>
                            <th style='padding: 8px; border: 1px solid #e5e7eb; text-align: left;'>Platform</th>
                            <th style='padding: 8px; border: 1px solid #e5e7eb; text-align: left;'>Problem Type</th>
                            <th style='padding: 8px; border: 1px solid #e5e7eb; text-align: left;'>Details</th>
                        </tr>
                    </thead>
                    <tbody>
                        {problemsTableRows}
                    </tbody>
                </table>
            ")
            .AddButton("Configure DPP Settings", dppSettingsUrl)
            .AddParagraph("<small>Users will not be able to connect to platforms with missing or invalid OAuth credentials. Organizations with their own BYOK credentials will not be affected.</small>");

        // The subject repeats the problem count shown in the callout, e.g. "3 problem(s)
        // detected".
        var subject = $"⚠️ DPP Configuration Alert: {problemList.Count} problem(s) detected";

        foreach (var email in adminEmails)
        {
            await SendEmailAsync(email, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
        }
    }

    public async Task SendWeeklyDigestEmailAsync(string to, WeeklyDigestData data, CancellationToken cancellationToken = default)
    {
        // 7 or more days gets 🔥, 3 to 6 gets ⚡, and anything lower gets 📅.
        var streakIcon = data.CurrentStreak >= 7 ? "🔥" : data.CurrentStreak >= 3 ? "⚡" : "📅";
        // Zero or negative streaks show an invitation instead. Otherwise "day" is pluralized
        // except at exactly 1, so 1 gives "Streak: 1 day" and 5 gives "⚡ Streak: 5 days".
        var streakText = data.CurrentStreak > 0 ? $"{streakIcon} Streak: {data.CurrentStreak} day{(data.CurrentStreak != 1 ? "s" : "")}" : "Start a streak by visiting daily!";

        var content = new EmailContentBuilder()
            .WithTitle("Your Weekly NorraTia Summary");

        // The user name is encoded; the numeric stats below are formatted values and are inserted
        // directly.
        content.AddParagraph($"Hi {Encode(data.UserName)},");
        content.AddParagraph("Here's what you accomplished this week:");

        // A 2×2 grid of XP, streak, items and photos. N0 adds culture grouping with no decimals,
        // e.g. 1250 shows as "+1,250" under an en-US culture.
        var statsHtml = $@"
            <table role='presentation' cellpadding='0' cellspacing='0' border='0' width='100%' style='margin: 16px 0;'>
                <tr>
                    <td style='padding: 12px; background: #1e293b; border-radius: 8px 0 0 0; text-align: center; width: 50%;'>
                        <div style='font-size: 28px; font-weight: bold; color: #60a5fa;'>+{data.PointsEarnedThisWeek:N0}</div>
                        <div style='color: #94a3b8; font-size: 13px;'>XP Earned</div>
                    </td>
                    <td style='padding: 12px; background: #1e293b; border-radius: 0 8px 0 0; text-align: center; width: 50%;'>
                        <div style='font-size: 28px; font-weight: bold; color: #f59e0b;'>{streakText}</div>
                    </td>
                </tr>
                <tr>
                    <td style='padding: 12px; background: #0f172a; border-radius: 0 0 0 8px; text-align: center;'>
                        <div style='font-size: 28px; font-weight: bold; color: #34d399;'>+{data.ItemsAddedThisWeek}</div>
                        <div style='color: #94a3b8; font-size: 13px;'>Items Added ({data.TotalItems:N0} total)</div>
                    </td>
                    <td style='padding: 12px; background: #0f172a; border-radius: 0 0 8px 0; text-align: center;'>
                        <div style='font-size: 28px; font-weight: bold; color: #a78bfa;'>+{data.PhotosAddedThisWeek}</div>
                        <div style='color: #94a3b8; font-size: 13px;'>Photos Added</div>
                    </td>
                </tr>
            </table>";
        // Appended as raw HTML, so the table's own styles decide its look inside the content cell.
        content.AddRaw(statsHtml);

        // The achievement banner appears only for a positive count, pluralized unless the count is
        // exactly 1.
        if (data.AchievementsUnlockedThisWeek > 0)
        {
            content.AddRaw($@"<div style='background-color:#262626;border-left:4px solid #f59e0b;padding:16px;margin:24px 0;border-radius:4px;'>" +
                $"<p style='color:#e5e5e5;font-size:16px;margin:0;line-height:1.5;'>You unlocked <strong>{data.AchievementsUnlockedThisWeek}</strong> achievement{(data.AchievementsUnlockedThisWeek != 1 ? "s" : "")} this week!</p></div>");
        }

        // The wire line appears only for a positive count, pluralized in the same way.
        if (data.WiresPostedThisWeek > 0)
        {
            content.AddRaw($"<p style='color:#e5e5e5;font-size:16px;line-height:1.6;margin:0 0 16px 0;'>You posted <strong>{data.WiresPostedThisWeek}</strong> wire{(data.WiresPostedThisWeek != 1 ? "s" : "")} on the Telegraph this week.</p>");
        }

        content.AddRaw($"<p style='color:#e5e5e5;font-size:16px;line-height:1.6;margin:0 0 16px 0;'><strong>Total XP:</strong> {data.TotalPoints:N0}</p>");

        var dashboardUrl = $"{_baseUrl}/app/dashboard";
        content.AddButton("Continue Your Journey", dashboardUrl);

        // The footer note links to the notification settings page under the base URL.
        content.AddRaw($"<p style='color:#94a3b8;font-size:12px;line-height:1.5;margin:24px 0 0 0;'>You're receiving this because you have an active NorraTia account. <a href='{_baseUrl}/app/settings/notifications' style='color: #60a5fa;'>Manage email preferences</a></p>");

        // For example, 1250 points and a 9-day streak give "📊 This Week: +1,250 XP | 9-day streak
        // 🔥" under an en-US culture. Streaks under 7 add nothing to the subject.
        var subject = $"📊 This Week: +{data.PointsEarnedThisWeek:N0} XP";
        if (data.CurrentStreak >= 7) subject += $" | {data.CurrentStreak}-day streak 🔥";

        await SendEmailAsync(to, subject, content.Build(), isHtml: true, cancellationToken: cancellationToken);
    }
}
