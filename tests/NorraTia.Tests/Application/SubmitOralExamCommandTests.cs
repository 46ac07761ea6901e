/*
 * Checks that SubmitOralExamCommandHandler refuses a student grading their own oral exam and
 * refuses a user with no role, leaving the certificate and XP untouched. It then lets a different
 * user holding Admin record the pass. The certificate is seeded with written and practical exams
 * already submitted. Submit builds a new handler per call from Fake<T>.With delegates, but all
 * calls share one context and one gamification fake, so the final asserts see the effects of all
 * three submissions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Recording a diploma's oral exam through SubmitOralExamCommandHandler on the EF InMemory
/// TenantDbContext.
/// </summary>
public class SubmitOralExamCommandTests
{
    [Fact]
    public async Task Only_an_examiner_other_than_the_student_records_the_oral_exam_and_the_student_gets_the_xp()
    {
        Guid student = Guid.NewGuid(), examiner = Guid.NewGuid();
        using var context = new TenantDbContext(
            InMemoryTenantContexts.NewDatabase());
        var diploma = CertificationDefinition.CreateUniversityDiploma(
            "DIP-1", "Dispatching Diploma", "Dispatching", "University", 40m, null, 0, 0m, 1m, 1m, 1m);
        var certificate = Certificate.Enroll(student, diploma.Id);
        var written = CertificationExam.StartWrittenExam(certificate.Id, student, "[]", 1, 80m, 1);
        written.SubmitAnswers("[]", 1, 600);
        var practical = CertificationExam.StartPracticalExam(certificate.Id, student, "[]", 1, 80m, 1);
        practical.RecordScenarioResults("[]", 1, 600);
        context.CertificationDefinitions.Add(diploma);
        context.Certificates.Add(certificate);
        context.CertificationExams.AddRange(written, practical);
        await context.SaveChangesAsync();

        var xpAwardedTo = new List<Guid>();
        // Records the first argument of each AwardOralExamXpAsync call and reports 100 XP; any
        // other method returns an empty achievement list.
        var gamification = Fake<ITrainingGamificationService>.With((method, args) =>
        {
            if (method.Name != nameof(ITrainingGamificationService.AwardOralExamXpAsync))
                return Task.FromResult(new List<AwardedAchievement>());
            xpAwardedTo.Add((Guid)args![0]!);
            return Task.FromResult(new TrainingXpResult { TotalXp = 100 });
        });
        // UserId returns the given user, and any other member answers whether its first argument
        // is among the given roles. The completion service returns null for every call.
        Task<SubmitOralExamResult> Submit(Guid user, params string[] roles) =>
            new SubmitOralExamCommandHandler(context,
                Fake<ICurrentUserService>.With((method, args) => method.Name == "get_UserId" ? user : roles.Contains((string)args![0]!)),
                gamification, Fake<ICertificationCompletionService>.With((_, _) => null),
                NullLogger<SubmitOralExamCommandHandler>.Instance)
            .HandleAsync(new SubmitOralExamCommand { CertificateId = certificate.Id, Passed = true, Score = 100m });

        var own = await Submit(student, "Admin");
        var noRole = await Submit(examiner);

        Assert.Equal((false, "You cannot grade your own oral exam"), (own.Success, own.ErrorMessage));
        Assert.Equal((false, "You do not have access to this certificate"), (noRole.Success, noRole.ErrorMessage));
        // After both refusals the oral result is still unset and no XP has been awarded.
        Assert.Null((await context.Certificates.SingleAsync()).OralExamPassed);
        Assert.Empty(xpAwardedTo);

        var graded = await Submit(examiner, "Admin");

        Assert.True(graded.Success);
        Assert.True((await context.Certificates.SingleAsync()).OralExamPassed);
        // The oral exam row belongs to the student, not to the examiner who graded it, and the XP
        // goes to the student exactly once.
        Assert.Equal(student, (await context.CertificationExams.SingleAsync(e => e.ExamType == CertificationExamType.Oral)).UserId);
        Assert.Equal([student], xpAwardedTo);
    }
}
