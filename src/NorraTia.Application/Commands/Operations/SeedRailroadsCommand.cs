/*
 * Runs the railroad seeding service through the command pipeline and turns its outcome into a
 * result object, so exceptions do not escape. The handler awaits the seed service, logs how many
 * railroads it added and reports that count. Any exception is logged and replaced by a fixed error
 * message, with Success false and RailroadsAdded left at zero.
 */
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Carries no data; sending it alone triggers the seed.
/// </summary>
public class SeedRailroadsCommand : ICommand<SeedRailroadsCommandResult>
{
}

public class SeedRailroadsCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int RailroadsAdded { get; set; }
}

public class SeedRailroadsCommandHandler : ICommandHandler<SeedRailroadsCommand, SeedRailroadsCommandResult>
{
    private readonly IRailroadSeedService _seedService;
    private readonly ILogger<SeedRailroadsCommandHandler> _logger;

    public SeedRailroadsCommandHandler(
        IRailroadSeedService seedService,
        ILogger<SeedRailroadsCommandHandler> logger)
    {
        _seedService = seedService;
        _logger = logger;
    }

    public async Task<SeedRailroadsCommandResult> HandleAsync(
        SeedRailroadsCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The count returned by the service goes unchanged into RailroadsAdded and the log
            // line.
            var added = await _seedService.SeedAsync(cancellationToken);
            _logger.LogInformation(
                "SeedRailroadsCommand completed: {Added} railroads added",
                added);

            return new SeedRailroadsCommandResult
            {
                Success = true,
                RailroadsAdded = added
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error seeding railroad data");
            // The exception text stays in the log only; callers get this fixed message.
            return new SeedRailroadsCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while seeding railroad data"
            };
        }
    }
}
