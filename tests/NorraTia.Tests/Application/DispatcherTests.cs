using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Behaviors;
using NorraTia.SharedKernel;

namespace NorraTia.Tests.Application;

public class DispatcherTests
{
    public record RenameCommand(string Name) : ICommand<string>;
    public record CountQuery(int Of) : IQuery<int>;

    public class RenameHandler : ICommandHandler<RenameCommand, string>
    {
        /// <summary>
        /// Counts handler runs, so the test can show the invalid command never reached it.
        /// </summary>
        public int Calls;
        public Task<string> HandleAsync(RenameCommand command, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult($"renamed to {command.Name}");
        }
    }

    public class CountHandler : IQueryHandler<CountQuery, int>
    {
        public Task<int> HandleAsync(CountQuery query, CancellationToken cancellationToken = default) => Task.FromResult(query.Of * 2);
    }

    public class RenameValidator : AbstractValidator<RenameCommand>
    {
        public RenameValidator() => RuleFor(c => c.Name).NotEmpty();
    }

    [Fact]
    public async Task Commands_and_queries_reach_their_handlers_through_the_pipeline_behaviours()
    {
        var renameHandler = new RenameHandler();
        var services = new ServiceCollection();
        services.AddLogging();
        // A factory returns this one instance, so its Calls can be read after dispatch.
        services.AddScoped<ICommandHandler<RenameCommand, string>>(_ => renameHandler);
        services.AddScoped<IQueryHandler<CountQuery, int>, CountHandler>();
        services.AddScoped<IValidator<RenameCommand>, RenameValidator>();
        // Both behaviours are open generics and wrap every request, commands and queries alike.
        services.AddScoped(typeof(IPipelineBehavior<,>), typeof(PerformanceBehavior<,>));
        services.AddScoped(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        services.AddScoped<Dispatcher>();
        // The three dispatcher interfaces all resolve to the one scoped Dispatcher.
        services.AddScoped<IDispatcher>(sp => sp.GetRequiredService<Dispatcher>());
        services.AddScoped<IQueryDispatcher>(sp => sp.GetRequiredService<IDispatcher>());
        services.AddScoped<IRequestDispatcher>(sp => sp.GetRequiredService<IDispatcher>());
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IDispatcher>();

        Assert.Equal("renamed to Yard", await dispatcher.SendAsync(new RenameCommand("Yard")));
        // 7 doubled gives 14, through the query dispatcher.
        Assert.Equal(14, await scope.ServiceProvider.GetRequiredService<IQueryDispatcher>().DispatchAsync(new CountQuery(7)));
        // 3 doubled gives 6, through the request dispatcher's entry point.
        Assert.Equal(6, await scope.ServiceProvider.GetRequiredService<IRequestDispatcher>().QueryAsync(new CountQuery(3)));

        // Fully qualified because FluentValidation also has a ValidationException; the behaviour
        // throws this one, keyed by property.
        var invalid = await Assert.ThrowsAsync<NorraTia.Application.Common.Behaviors.ValidationException>(() => dispatcher.SendAsync(new RenameCommand("")));
        Assert.Contains(nameof(RenameCommand.Name), invalid.Errors.Keys);
        // Only the valid rename ran; validation stopped the empty name before the handler.
        Assert.Equal(1, renameHandler.Calls);
    }
}
