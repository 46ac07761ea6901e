namespace NorraTia.Application.DTOs.Training;

/// <summary>
/// Per-question outcome within an exam result; no producer fills these yet, so the list stays
/// empty.
/// </summary>
public class ExamQuestionResultDto
{
}
