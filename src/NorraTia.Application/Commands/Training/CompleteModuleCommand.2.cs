/*
 * Declares the command that completes a training module, naming an enrollment certificate, a
 * module and an override flag, together with the result it produces. The result carries completed
 * and total module counts, the progress percentage, exam readiness and knowledge-check
 * requirements, plus XP, achievement and certificate auto-award details. In this form the progress
 * fields are non-nullable. AchievementsUnlocked and CertificationAchievements have no initial
 * value, so they stay null unless assigned.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class CompleteModuleCommand : ICommand<CompleteModuleResult>
{
    public Guid CertificateId { get; set; }
    public Guid ModuleId { get; set; }
    public bool ForceComplete { get; set; } = false;
}

public class CompleteModuleResult
{
    public bool Success { get; set; }
    public Guid ModuleProgressId { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int ModulesCompleted { get; set; }
    public int TotalModules { get; set; }
    public decimal OverallProgress { get; set; }
    public bool CertificationComplete { get; set; }
    public bool ReadyForExam { get; set; }
    public string? ErrorMessage { get; set; }
    public bool KnowledgeCheckRequired { get; set; }
    public decimal? MinimumKnowledgeCheckScore { get; set; }
    // XP and gamification info
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    public int TotalTrainingXp { get; set; }
    public List<UnlockedAchievementDto> AchievementsUnlocked { get; set; }
    // Certificate auto-award info
    public bool CertificateAutoAwarded { get; set; }
    public string? AwardedCertificateNumber { get; set; }
    public string? AwardedVerificationCode { get; set; }
    public int CertificationXpAwarded { get; set; }
    public List<string> CertificationAchievements { get; set; }
}
