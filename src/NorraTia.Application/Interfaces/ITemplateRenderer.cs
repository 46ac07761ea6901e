/*
 * Fills HTML templates from a variable map, checks their validity, and lists their variables.
 */
namespace NorraTia.Application.Interfaces;

public interface ITemplateRenderer
{
    string Render(string templateHtml, Dictionary<string, object> variables);
    bool Validate(string templateHtml, out string error);
    List<string> ExtractVariables(string templateHtml);
}
