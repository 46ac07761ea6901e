/*
 * Tracks one user's enrolment in a certification from start to finish: exam scores, oral and
 * capstone results, completion, then tier and pay multiplier. Exam recording keeps OverallScore in
 * step, and session tracking updates hours and success rate, then may move the tier. Tier changes,
 * and the multiplier that follows them, happen only after Complete. The multiplier comes from the
 * linked definition when it is loaded and from a built-in table otherwise. Enroll, Complete,
 * Revoke and any tier change add domain events.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class Certificate : BaseEntity
{
    public Guid UserId { get; private set; }
    public virtual ApplicationUser User { get; private set; } = null!;
    public Guid CertificationDefinitionId { get; private set; }
    public virtual CertificationDefinition CertificationDefinition { get; private set; } = null!;
    
    public CertificateStatus Status { get; private set; }
    public CertificationTier Tier { get; private set; }
    public DateTime EnrolledAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public DateTime? ExpiresAt { get; private set; }
    
    public decimal? WrittenExamScore { get; private set; }
    public decimal? PracticalExamScore { get; private set; }
    public decimal? OverallScore { get; private set; }
    /// <summary>
    /// Counts written exam recordings only. Practical and oral results do not increase it.
    /// </summary>
    public int ExamAttempts { get; private set; }
    
    /// <summary>
    /// Session totals accumulate through TrackSession both before and after completion. Only after
    /// completion do they affect the tier.
    /// </summary>
    public decimal TotalHoursInRole { get; private set; }
    public decimal SuccessRate { get; private set; }
    public int TotalSessions { get; private set; }
    public int SuccessfulSessions { get; private set; }
    
    public string? Specialization { get; private set; }
    public string? CertificatePdfUrl { get; private set; }
    public string? CertificateNumber { get; private set; }
    public string? VerificationCode { get; private set; }
    
    // Oral exam
    public bool? OralExamPassed { get; private set; }
    public DateTime? OralExamDate { get; private set; }
    public string? OralExaminerNotes { get; private set; }
    
    // Capstone project
    public DateTime? CapstoneSubmittedAt { get; private set; }
    public string? CapstoneGrade { get; private set; }
    public string? CapstoneFeedback { get; private set; }
    
    // Current pay multiplier based on tier
    public decimal CurrentMultiplier { get; private set; } = 1.0m;
    
    public virtual ICollection<ModuleProgress> ModuleProgress { get; private set; } = new List<ModuleProgress>();
    public virtual ICollection<CertificationExam> Exams { get; private set; } = new List<CertificationExam>();

    private Certificate() { }

    /// <summary>
    /// A new enrolment starts InProgress at Apprentice with a 1.0 multiplier, and its enrolment
    /// event is queued before it is returned.
    /// </summary>
    public static Certificate Enroll(Guid userId, Guid certificationDefinitionId)
    {
        var certificate = new Certificate
        {
            UserId = userId,
            CertificationDefinitionId = certificationDefinitionId,
            Status = CertificateStatus.InProgress,
            Tier = CertificationTier.Apprentice,
            EnrolledAt = DateTime.UtcNow,
            CurrentMultiplier = 1.0m,
            CreatedAt = DateTime.UtcNow
        };

        certificate.AddDomainEvent(new CertificateEnrolledEvent(certificate));
        return certificate;
    }

    public void RecordWrittenExamScore(decimal score, bool passed)
    {
        WrittenExamScore = score;
        // Each call counts as an attempt and replaces the previous written score.
        ExamAttempts++;
        UpdatedAt = DateTime.UtcNow;
        RecalculateOverallScore();
    }

    public void RecordPracticalExamScore(decimal score, bool passed)
    {
        PracticalExamScore = score;
        UpdatedAt = DateTime.UtcNow;
        // Recalculates as well, but if no written score exists yet, OverallScore is left
        // unchanged.
        RecalculateOverallScore();
    }

    /// <summary>
    /// Stamps OralExamDate with the time the result is recorded, not with a time supplied by the
    /// caller.
    /// </summary>
    public void RecordOralExamResult(bool passed, string? examinerNotes)
    {
        OralExamPassed = passed;
        OralExamDate = DateTime.UtcNow;
        OralExaminerNotes = examinerNotes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SubmitCapstone()
    {
        CapstoneSubmittedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void GradeCapstone(string grade, string? feedback)
    {
        CapstoneGrade = grade;
        CapstoneFeedback = feedback;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(string certificateNumber, string verificationCode)
    {
        // Only the certificate number is checked; the verification code is stored as given.
        if (string.IsNullOrWhiteSpace(certificateNumber))
            throw new ArgumentException("Certificate number is required", nameof(certificateNumber));

        Status = CertificateStatus.Completed;
        // Completion always resets the tier to Certified, whatever the session totals are, until
        // the next TrackSession call recalculates it.
        Tier = CertificationTier.Certified;
        CompletedAt = DateTime.UtcNow;
        CertificateNumber = certificateNumber;
        VerificationCode = verificationCode;
        UpdatedAt = DateTime.UtcNow;

        // The multiplier must be recomputed after Tier is set, because RecalculateMultiplier reads
        // the current Tier.
        RecalculateMultiplier();
        AddDomainEvent(new CertificateCompletedEvent(this));
    }

    public void SetCertificatePdf(string pdfUrl)
    {
        CertificatePdfUrl = pdfUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSpecialization(string specialization)
    {
        Specialization = specialization;
        UpdatedAt = DateTime.UtcNow;
    }

    public void TrackSession(decimal hoursPlayed, bool successful)
    {
        TotalHoursInRole += hoursPlayed;
        TotalSessions++;
        
        if (successful)
            SuccessfulSessions++;
        
        // Stored as a percentage. For example, 9 successful sessions out of 10 gives 90.
        // TotalSessions has just been incremented, so the zero branch is not reached from this
        // method.
        SuccessRate = TotalSessions > 0 
            ? (decimal)SuccessfulSessions / TotalSessions * 100 
            : 0;
        
        UpdatedAt = DateTime.UtcNow;
        
        RecalculateTier();
    }

    /// <summary>
    /// The tier is recomputed from scratch on each call, so it can move down as well as up. For
    /// example, 600 hours at 92% gives SeniorCertified, and if the rate later falls below 90 the
    /// tier drops back to Certified.
    /// </summary>
    private void RecalculateTier()
    {
        if (Status != CertificateStatus.Completed)
            return;

        var newTier = Tier;
        
        // The higher band is checked first. Both hours and success rate must meet a band's
        // thresholds, so 500 hours at 94% falls to SeniorCertified.
        if (TotalHoursInRole >= 500 && SuccessRate >= 95)
            newTier = CertificationTier.MasterCertified;
        else if (TotalHoursInRole >= 200 && SuccessRate >= 90)
            newTier = CertificationTier.SeniorCertified;
        else
            newTier = CertificationTier.Certified;

        // The multiplier is recalculated and an event is added only when the tier actually
        // changes. The event carries both the old and the new tier.
        if (newTier != Tier)
        {
            var oldTier = Tier;
            Tier = newTier;
            RecalculateMultiplier();
            
            AddDomainEvent(new CertificateTierAdvancedEvent(this, oldTier, newTier));
        }
    }

    private void RecalculateMultiplier()
    {
        // Uses the definition's configured multiplier when the navigation is loaded. If it is
        // null, falls back to the fixed table below.
        CurrentMultiplier = CertificationDefinition?.GetMultiplierForTier(Tier)
                           ?? GetDefaultMultiplier();
    }

    /// <summary>
    /// The fallback values match the defaults of CertificationDefinition. Any tier not listed gets
    /// 0.75.
    /// </summary>
    private decimal GetDefaultMultiplier() => Tier switch
    {
        CertificationTier.Apprentice => 1.0m,
        CertificationTier.Certified => 1.5m,
        CertificationTier.SeniorCertified => 2.0m,
        CertificationTier.MasterCertified => 3.0m,
        _ => 0.75m
    };

    private void RecalculateOverallScore()
    {
        // The written score is weighted 60% and the practical score 40%. For example, written 80
        // and practical 90 gives 48 + 36 = 84. With only a written score, that score becomes the
        // overall score.
        if (WrittenExamScore.HasValue && PracticalExamScore.HasValue)
            OverallScore = (WrittenExamScore.Value * 0.6m) + (PracticalExamScore.Value * 0.4m);
        else if (WrittenExamScore.HasValue)
            OverallScore = WrittenExamScore.Value;
    }

    /// <summary>
    /// Changes only the status. Tier and multiplier keep their last values, and RecalculateTier
    /// stops acting because the status is no longer Completed.
    /// </summary>
    public void Expire()
    {
        Status = CertificateStatus.Expired;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Like Expire, this leaves tier and multiplier as they were. The reason travels only in the
    /// event and is not stored on the certificate.
    /// </summary>
    public void Revoke(string reason)
    {
        Status = CertificateStatus.Revoked;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new CertificateRevokedEvent(this, reason));
    }
}

public class CertificateEnrolledEvent : IDomainEvent
{
    public Certificate Certificate { get; }
    public DateTime OccurredAt { get; }

    public CertificateEnrolledEvent(Certificate certificate)
    {
        Certificate = certificate;
        OccurredAt = DateTime.UtcNow;
    }
}

public class CertificateCompletedEvent : IDomainEvent
{
    public Certificate Certificate { get; }
    public DateTime OccurredAt { get; }

    public CertificateCompletedEvent(Certificate certificate)
    {
        Certificate = certificate;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Raised whenever RecalculateTier changes the tier, in either direction. The pair OldTier and
/// NewTier shows which way it moved.
/// </summary>
public class CertificateTierAdvancedEvent : IDomainEvent
{
    public Certificate Certificate { get; }
    public CertificationTier OldTier { get; }
    public CertificationTier NewTier { get; }
    public DateTime OccurredAt { get; }

    public CertificateTierAdvancedEvent(Certificate certificate, CertificationTier oldTier, CertificationTier newTier)
    {
        Certificate = certificate;
        OldTier = oldTier;
        NewTier = newTier;
        OccurredAt = DateTime.UtcNow;
    }
}

public class CertificateRevokedEvent : IDomainEvent
{
    public Certificate Certificate { get; }
    public string Reason { get; }
    public DateTime OccurredAt { get; }

    public CertificateRevokedEvent(Certificate certificate, string reason)
    {
        Certificate = certificate;
        Reason = reason;
        OccurredAt = DateTime.UtcNow;
    }
}
