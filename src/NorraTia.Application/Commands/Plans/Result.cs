/*
 * Success-or-error outcome: Ok sets Success true, and Fail sets it false and stores the message.
 */
namespace NorraTia.Application.Commands.Plans;

public class Result
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public static Result Ok() => new() { Success = true };
    public static Result Fail(string error) => new() { Success = false, ErrorMessage = error };
}
