/*
 * One parse problem: its path, severity, code and message.
 */
namespace NorraTia.Application.Interfaces.Content;

public sealed record ContentParseIssue(string Path, ContentParseSeverity Severity, string Code, string Message);
