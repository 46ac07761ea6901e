/*
 * Records one finished course within a diploma enrollment, fixing the numeric grade, the letter
 * grade derived from it and the UTC completion time at creation; every setter is private, so
 * Create is the only public way to build one.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class CourseCompletion : BaseEntity
{
    public Guid DiplomaEnrollmentId { get; private set; }
    public virtual DiplomaEnrollment DiplomaEnrollment { get; private set; } = null!;
    public Guid DiplomaCourseId { get; private set; }
    public virtual DiplomaCourse DiplomaCourse { get; private set; } = null!;
    public decimal Grade { get; private set; }
    public string LetterGrade { get; private set; } = string.Empty;
    public DateTime CompletedAt { get; private set; }

    private CourseCompletion() { }

    public static CourseCompletion Create(Guid enrollmentId, Guid courseId, decimal grade)
    {
        // Arms are tried top to bottom and the first threshold met wins, so 3.5 passes A and A-
        // and lands on B+ (>= 3.3); anything under 1.0, negatives included, becomes F, and
        // anything above 4.0 is still A.
        var letterGrade = grade switch
        {
            >= 4.0m => "A",
            >= 3.7m => "A-",
            >= 3.3m => "B+",
            >= 3.0m => "B",
            >= 2.7m => "B-",
            >= 2.3m => "C+",
            >= 2.0m => "C",
            >= 1.7m => "C-",
            >= 1.0m => "D",
            _ => "F"
        };

        return new CourseCompletion
        {
            DiplomaEnrollmentId = enrollmentId,
            DiplomaCourseId = courseId,
            Grade = grade,
            LetterGrade = letterGrade,
            CompletedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }
}
