/*
 * Checks that NpcPromptBuilder.BuildSystemPrompt names a persona's era together with its year
 * range, for the Steam and Transition eras, given an empty NpcContext.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Npc;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// An NPC's persona prompt names its era with the years it covers.
/// </summary>
public class NpcPromptBuilderTests
{
    [Theory]
    [InlineData(RailroadEra.Steam, "Steam (1830-1950)")]
    [InlineData(RailroadEra.Transition, "Transition (1950-1970)")]
    public void BuildSystemPrompt_names_the_era_and_its_years(RailroadEra era, string expected)
    {
        var npc = NpcPersona.Create(Guid.NewGuid(), "Ernest Walsh", NpcRole.Yardmaster,
            NpcModelTier.Standard, NpcSkillLevel.Senior, TrafficLevel.Normal, era);

        var prompt = new NpcPromptBuilder().BuildSystemPrompt(npc, new NpcContext());

        // For the first row the prompt must contain "in the Steam (1830-1950) era.".
        Assert.Contains($"in the {expected} era.", prompt);
    }
}
