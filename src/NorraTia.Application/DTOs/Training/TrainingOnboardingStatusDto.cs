/*
 * Carries whether training onboarding is finished and the chosen TrainingPersona.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Training;

public class TrainingOnboardingStatusDto
{
    public bool HasCompleted { get; set; }
    public TrainingPersona Persona { get; set; }
}
