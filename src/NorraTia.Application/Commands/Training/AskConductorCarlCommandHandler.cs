/*
 * Routes a Conductor Carl request by RequestType to the guidance, module hint or encouragement
 * call of the Carl service, then copies the service's response onto the command result. It first
 * checks the user id and then the fields that request type needs; a failed check returns an error
 * result without calling the service. Any exception thrown inside the try block, including
 * cancellation, is logged and turned into a generic "temporarily unavailable" failure, so callers
 * never see the exception itself.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for AskConductorCarlCommand
/// </summary>
public class AskConductorCarlCommandHandler : ICommandHandler<AskConductorCarlCommand, AskConductorCarlResult>
{
    private readonly IConductorCarlService _carlService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AskConductorCarlCommandHandler> _logger;

    public AskConductorCarlCommandHandler(
        IConductorCarlService carlService,
        ICurrentUserService currentUserService,
        ILogger<AskConductorCarlCommandHandler> logger)
    {
        _carlService = carlService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<AskConductorCarlResult> HandleAsync(
        AskConductorCarlCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // An empty user id is treated as unauthenticated, and the service is never reached.
            if (userId == Guid.Empty)
            {
                return new AskConductorCarlResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            CarlResponse response;

            // The string match is exact and case-sensitive, so "guidance" or "ENCOURAGEMENT" falls
            // through to the default branch.
            switch (command.RequestType)
            {
                case "Guidance":
                    if (string.IsNullOrWhiteSpace(command.QuestionText))
                    {
                        return new AskConductorCarlResult
                        {
                            Success = false,
                            ErrorMessage = "Question text is required for guidance requests"
                        };
                    }

                    // A null UserAnswer or CorrectAnswer is sent as an empty string. ModuleCode,
                    // CertificationCode and TopicArea are passed through even when null.
                    response = await _carlService.GetGuidanceAsync(
                        userId,
                        new CarlGuidanceRequest
                        {
                            QuestionText = command.QuestionText,
                            UserAnswer = command.UserAnswer ?? string.Empty,
                            CorrectAnswer = command.CorrectAnswer ?? string.Empty,
                            IsCorrect = command.IsCorrect,
                            AttemptNumber = command.AttemptNumber,
                            ModuleCode = command.ModuleCode,
                            CertificationCode = command.CertificationCode,
                            TopicArea = command.TopicArea
                        },
                        cancellationToken);
                    break;

                case "ModuleHint":
                    // Both a ModuleId and a non-blank Question are required. After this check,
                    // ModuleId.Value and Question below are known to be set.
                    if (!command.ModuleId.HasValue || string.IsNullOrWhiteSpace(command.Question))
                    {
                        return new AskConductorCarlResult
                        {
                            Success = false,
                            ErrorMessage = "Module ID and question are required for module hint requests"
                        };
                    }

                    response = await _carlService.GetModuleHintAsync(
                        userId,
                        command.ModuleId.Value,
                        command.Question,
                        cancellationToken);
                    break;

                case "Encouragement":
                    // Encouragement needs only the user id; every other command field is ignored
                    // for this type.
                    response = await _carlService.GetEncouragementAsync(
                        userId,
                        cancellationToken);
                    break;

                // An unknown type returns before the logging below, so only successful service
                // calls are logged with a token count.
                default:
                    return new AskConductorCarlResult
                    {
                        Success = false,
                        ErrorMessage = $"Unknown request type: {command.RequestType}"
                    };
            }

            _logger.LogInformation(
                "Conductor Carl responded to {RequestType} for user {UserId} using {Tokens} tokens",
                command.RequestType, userId, response.TokensUsed);

            // ErrorMessage stays null on success, and every display field comes straight from the
            // service response.
            return new AskConductorCarlResult
            {
                Success = true,
                Message = response.Message,
                ShowHintButton = response.ShowHintButton,
                ShowAnswerButton = response.ShowAnswerButton,
                Encouragement = response.Encouragement,
                BonusFact = response.BonusFact,
                TokensUsed = response.TokensUsed
            };
        }
        catch (Exception ex)
        {
            // The exception is kept only in the log. The caller receives a fixed message with no
            // detail.
            _logger.LogError(ex, "Error in Conductor Carl handler");
            return new AskConductorCarlResult
            {
                Success = false,
                ErrorMessage = "Conductor Carl is temporarily unavailable. Please try again."
            };
        }
    }
}
