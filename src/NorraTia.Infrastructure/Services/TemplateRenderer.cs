using System.Text.RegularExpressions;
using HandlebarsDotNet;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Renders email templates as Handlebars ({{Name}}, {{{RawHtml}}}, {{#if Flag}}…{{/if}}) with
/// Handlebars.Net: each value becomes its text HTML-encoded, except in triple braces.
/// </summary>
public sealed class TemplateRenderer : ITemplateRenderer
{
    /// <summary>A plain or triple-brace expression, or the argument of a block helper.</summary>
    private static readonly Regex Expression = new(
        @"\{\{\{?~?\s*(?:#\w+\s+)?([A-Za-z_][\w.]*)\s*~?\}?\}\}", RegexOptions.Compiled);

    private static readonly HashSet<string> Keywords = new() { "else", "this" };

    private readonly IHandlebars _handlebars = Handlebars.Create();

    public string Render(string templateHtml, Dictionary<string, object> variables) =>
        _handlebars.Compile(templateHtml)(variables);

    public bool Validate(string templateHtml, out string error)
    {
        try
        {
            _handlebars.Compile(templateHtml);
            error = string.Empty;
            return true;
        }
        catch (HandlebarsException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Distinct names in order of first use.</summary>
    public List<string> ExtractVariables(string templateHtml) =>
        Expression.Matches(templateHtml)
            .Select(m => m.Groups[1].Value)
            .Where(name => !Keywords.Contains(name))
            .Distinct()
            .ToList();
}
