/*
 * Builds an HTML email body fragment by appending styled elements to one shared StringBuilder
 * through chained calls, each of which returns the same instance. Elements appear in the Build
 * output in call order, and calls with blank input append nothing. Text from WithTitle,
 * AddParagraph, AddButton and AddList is HTML-encoded, while AddRaw and the callout body go in
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace NorraTia.Infrastructure.Services.Email;

public sealed class EmailContentBuilder
{
    private readonly StringBuilder _sb = new StringBuilder();

    public EmailContentBuilder WithTitle(string title)
    {
        if (!string.IsNullOrWhiteSpace(title))
            _sb.AppendLine(
                $"<h2 style='color:#e5e5e5;margin:0 0 24px 0;font-size:28px;font-weight:600;'>{Html(title)}</h2>");
        return this;
    }

    public EmailContentBuilder AddParagraph(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            _sb.AppendLine($"<p style='color:#e5e5e5;font-size:16px;line-height:1.6;margin:0 0 16px 0;'>{Html(text)}</p>");
        return this;
    }

    // Bulletproof CTA button
    public EmailContentBuilder AddButton(string label, string url)
    {
        if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(url))
            return this;

        // The URL is HTML-encoded for the href attribute, so an ampersand in a query string
        // becomes &amp;, which HTML attribute parsing turns back into an ampersand.
        string safeUrl = Html(url);
        string safeLabel = Html(label);

        _sb.AppendLine(
            "<table role='presentation' border='0' cellspacing='0' cellpadding='0' align='center' style='margin:32px auto;'>" +
                $"<tr><td align='center' bgcolor='#3b82f6' style='background-color:#3b82f6;border-radius:6px;'>" +
                    $"<a href='{safeUrl}' target='_blank' style='font-size:16px;font-family:Arial,Helvetica,sans-serif;color:#ffffff;text-decoration:none;border-radius:6px;padding:14px 32px;border:1px solid #3b82f6;display:inline-block;font-weight:bold;'>{safeLabel}</a>" +
                "</td></tr>" +
            "</table>");
        return this;
    }

    public EmailContentBuilder AddCallout(string htmlOrText, string icon = null)
    {
        // The body is inserted as given, so it may carry markup; only the optional icon is
        // encoded, and a space separates it from the body.
        if (string.IsNullOrWhiteSpace(htmlOrText)) return this;
        string iconHtml = string.IsNullOrWhiteSpace(icon)
            ? string.Empty
            : $"<strong style='color:#e5e5e5;margin-right:4px;'>{Html(icon)} </strong>";
        _sb.AppendLine(
            "<div style='background-color:#262626;border-left:4px solid #3b82f6;padding:16px;margin:24px 0;border-radius:4px;'>" +
            $"<p style='color:#a3a3a3;font-size:14px;margin:0;line-height:1.5;'>{iconHtml}{htmlOrText}</p>" +
            "</div>");
        return this;
    }

    public EmailContentBuilder AddRaw(string rawHtml)
    {
        if (!string.IsNullOrWhiteSpace(rawHtml)) _sb.AppendLine(rawHtml);
        return this;
    }

    public EmailContentBuilder AddList(IEnumerable<string> items)
    {
        // Null or whitespace items are dropped before counting, so a null list or one holding only
        // blank items writes no empty ul element.
        var arr = items?.Where(i => !string.IsNullOrWhiteSpace(i))?.ToList();
        if (arr is null || arr.Count == 0) return this;
        _sb.AppendLine("<ul style='padding-left:20px;margin:0 0 16px 0;color:#e5e5e5;font-size:16px;line-height:1.6;'>");
        foreach (var i in arr)
            _sb.AppendLine($"<li style='margin-bottom:6px;'>{Html(i)}</li>");
        _sb.AppendLine("</ul>");
        return this;
    }

    /// <summary>
    /// Returns everything appended so far without clearing it, so calling Build again, or adding
    /// more elements first, keeps the earlier content.
    /// </summary>
    public string Build() => _sb.ToString();

    private static string Html(string value) => WebUtility.HtmlEncode(value);
}
