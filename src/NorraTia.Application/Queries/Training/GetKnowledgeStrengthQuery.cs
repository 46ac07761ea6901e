using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to compute memory/knowledge strength for the current user.
/// Uses ModuleProgress CompletedAt dates + KnowledgeCheck scores as proxy signals.
/// </summary>
public class GetKnowledgeStrengthQuery : IQuery<KnowledgeStrengthDto>
{
}

/// <summary>
/// Summary of knowledge strength across modules
/// </summary>
public class KnowledgeStrengthDto
{
    /// <summary>
    /// Items are ordered weakest first by the handler.
    /// </summary>
    public List<KnowledgeItemDto> Items { get; set; } = new();

    /// <summary>
    /// Bands: 80 and above is strong, 50 to 79 fading, below 50 weak; every item falls in exactly
    /// one band.
    /// </summary>
    public int StrongCount => Items.Count(i => i.Strength >= 80);
    public int FadingCount => Items.Count(i => i.Strength >= 50 && i.Strength < 80);
    public int WeakCount => Items.Count(i => i.Strength < 50);
}

public class KnowledgeItemDto
{
    public string ConceptCode { get; set; } = "";
    public string ConceptName { get; set; } = "";
    public string CertificationCode { get; set; } = "";
    public int Strength { get; set; }
    public DateTime LastReviewed { get; set; }
    public Guid? ModuleId { get; set; }
    public Guid? CertificateId { get; set; }
}
