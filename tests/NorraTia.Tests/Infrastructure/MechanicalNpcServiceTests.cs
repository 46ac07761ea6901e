/*
 * Checks that MechanicalNpcService.ClassifyDefectAsync settles each listed defect as a mandatory
 * set-out without charging credits. The service gets null for its first dependency, so every case
 * has to finish before that dependency is touched. The result carries the disposition, a reasoning
 * text that starts with the defect type and severity, and the credit charge.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Npc;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The mechanical officer's bad-order call: the hard rule sets a car out without asking the AI.
/// </summary>
public class MechanicalNpcServiceTests
{
    /// <summary>
    /// The rows are a major brake defect, a critical body defect and a major coupler defect flagged
    /// as a safety appliance, and all three must take the same mandatory path.
    /// </summary>
    [Theory]
    [InlineData(MechanicalDefectType.Brake, MechanicalSeverity.Major, false)]
    [InlineData(MechanicalDefectType.Body, MechanicalSeverity.Critical, false)]
    [InlineData(MechanicalDefectType.Coupler, MechanicalSeverity.Major, true)]
    public async Task ClassifyDefectAsync_sets_out_a_mandatory_defect_with_fixed_reasoning(
        MechanicalDefectType type, MechanicalSeverity severity, bool safetyAppliance)
    {
        var officer = NpcPersona.Create(Guid.NewGuid(), "Walt Kowalski", NpcRole.MechanicalOfficer,
            NpcModelTier.Standard, NpcSkillLevel.Senior, TrafficLevel.Normal, RailroadEra.Modern);
        // The mandatory path never reaches the agent, so none is given.
        var service = new MechanicalNpcService(null!, new NpcPromptBuilder(), NullLogger<MechanicalNpcService>.Instance);

        var result = await service.ClassifyDefectAsync(officer,
            new DefectReport { EquipmentId = "GATX 20417", DefectType = type, Severity = severity, IsSafetyAppliance = safetyAppliance },
            new MechanicalDeskContext { ShopName = "Argentine" });

        Assert.True(result.Success);
        Assert.True(result.MandatorySetOut);
        Assert.Equal(BadOrderDisposition.SetOutMandatory, result.Disposition);
        // The prefix is built from the enum names, so the first row gives "Mandatory bad-order
        // set-out: Brake/Major".
        Assert.StartsWith($"Mandatory bad-order set-out: {type}/{severity}", result.Reasoning);
        Assert.Equal(0, result.CreditsCharged);
    }
}
