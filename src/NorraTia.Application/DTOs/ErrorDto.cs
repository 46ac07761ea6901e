/*
 * Error payload with a message and an optional code, details and status code. The constructors
 * fill more fields in turn, and Details is set only through its property.
 */
namespace NorraTia.Application.DTOs;

public class ErrorDto
{
    public string Message { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Details { get; set; }
    public int? StatusCode { get; set; }

    public ErrorDto() { }

    public ErrorDto(string message)
    {
        Message = message;
    }

    public ErrorDto(string message, string code)
    {
        Message = message;
        Code = code;
    }

    public ErrorDto(string message, string code, int statusCode)
    {
        Message = message;
        Code = code;
        StatusCode = statusCode;
    }
}
