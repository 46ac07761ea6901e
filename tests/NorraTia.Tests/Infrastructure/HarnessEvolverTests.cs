/*
 * Seeds one session memory note for an organisation, session and persona. It runs
 * MemoryEvolutionPass with a stub source that returns a fixed proposal of two notes: one at the
 * existing path and one at a new path. After saving, it checks the summary JSON and the stored
 * notes.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Npc;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// An NPC's memory evolving during a session: a proposed note refreshes the one at its path and
/// adds the ones that are new.
/// </summary>
public class HarnessEvolverTests
{
    /// <summary>
    /// Stub proposal source. The primary constructor captures one proposal, which is returned for
    /// any context.
    /// </summary>
    private sealed class Proposals(EvolutionProposal proposal) : IEvolutionProposalSource
    {
        public Task<EvolutionProposal> GetProposalAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(proposal);
    }

    [Fact]
    public async Task MemoryEvolutionPass_refreshes_the_note_at_a_known_path_and_adds_new_ones()
    {
        var org = Guid.NewGuid();
        var session = Guid.NewGuid();
        var persona = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        context.SetTenantId(org);
        // The existing note sits at "yard/east-lead" with importance 4, the note the proposal will
        // overwrite.
        context.NpcSessionMemory.Add(NpcSessionMemory.Create(org, session, persona, "yard/east-lead", "East lead", "Track 3 fouled", 4));
        await context.SaveChangesAsync();
        var pass = new MemoryEvolutionPass(new Proposals(new EvolutionProposal
        {
            Memory =
            [
                new MemoryProposal { Path = "yard/east-lead", Title = "East lead", Content = "Track 3 clear again", Importance = 8 },
                new MemoryProposal { Path = "crew/rest", Title = "Crew rest", Content = "Crew 12 on rest until 06:00", LocationName = "Argentine" },
            ],
        }));

        // StepNumber and Generation passed here reappear in the stored notes and in the summary.
        var summary = await pass.ExecuteAsync(new HarnessEvolutionContext
        {
            Db = context, OrganizationId = org, OpsSessionId = session, NpcPersonaId = persona,
            RoleCode = "YM", Era = RailroadEra.Modern, StepNumber = 12, Generation = 2,
        });
        // The test saves the context itself before reading the notes back.
        await context.SaveChangesAsync();

        // The existing path counts as mutated and "crew/rest" counts as inserted. The generation
        // echoes the context's value of 2.
        Assert.Equal("""{"generation":2,"inserted":1,"mutated":1}""", summary);
        var notes = await context.NpcSessionMemory.OrderBy(m => m.Path).ToListAsync();
        Assert.Equal(new[] { "crew/rest", "yard/east-lead" }, notes.Select(n => n.Path));
        // Both the inserted note and the mutated note take step 12 as their last modified step.
        Assert.All(notes, n => Assert.Equal(12, n.LastModifiedStep));
        Assert.Equal("Track 3 clear again", notes[1].Content);
        // The importance of 4 is replaced by the proposed 8.
        Assert.Equal(8, notes[1].Importance);
        // Ordering by path puts "crew/rest" first, so notes[0] is the inserted note.
        Assert.Equal("Argentine", notes[0].LocationName);
    }
}
