/*
 * Starts a practical exam attempt for the signed-in user on one of their certificates. The handler
 * loads the certificate with its definition and all its exams. It rejects the request by returning
 * a result with Success false and an ErrorMessage, not by throwing, unless the user owns an
 * in-progress certificate, has passed the written exam and has no practical exam in progress. It
 * then picks scenario templates by the definition's code, serializes them with a per-scenario
 * status into a new exam entity, saves it and returns the scenarios. Scenario ids are derived from
 * template titles, so a retake can ask for the same scenario by id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to start a new practical exam attempt
/// </summary>
public class StartPracticalExamCommand : ICommand<StartPracticalExamResult>
{
    /// <summary>
    /// Must name a certificate owned by the current user; a missing, soft-deleted or foreign
    /// certificate yields a failed result with its own message.
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// Optional: Specific scenario ID to use (for retakes)
    /// If not provided, random scenarios will be selected
    /// </summary>
    public Guid? SpecificScenarioId { get; set; }

    public string? IpAddress { get; set; }

    public string? UserAgent { get; set; }
}

/// <summary>
/// Result of starting a practical exam
/// </summary>
public class StartPracticalExamResult
{
    /// <summary>
    /// False on every rejection path and after any caught exception, and only those results set
    /// ErrorMessage.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Set on success to the new exam, and also on the active-exam rejection, where it holds the id
    /// of the practical exam already in progress.
    /// </summary>
    public Guid ExamId { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null on every failed result; only the success path fills it.
    /// </summary>
    public List<PracticalScenarioDto> Scenarios { get; set; }
    public int TotalScenarios { get; set; }
    /// <summary>
    /// Copied from the definition's practical passing score, not computed per attempt.
    /// </summary>
    public decimal PassingScore { get; set; }
    /// <summary>
    /// One more than the count of non-deleted practical exams on the certificate, finished ones
    /// included.
    /// </summary>
    public int AttemptNumber { get; set; }
    public DateTime StartedAt { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// True only when the rejection comes from a practical exam already in progress; ExamId then
    /// points at that exam.
    /// </summary>
    public bool HasActiveExam { get; set; }
    /// <summary>
    /// True only when the certificate has no completed, passed, non-deleted written exam.
    /// </summary>
    public bool WrittenExamRequired { get; set; }
}

/// <summary>
/// DTO for practical exam scenario (for UI display)
/// </summary>
public class PracticalScenarioDto
{
    /// <summary>
    /// Overwritten in GetScenarioTemplatesForCertification with an id derived from the title, so
    /// the same template gets the same id on every request.
    /// </summary>
    public Guid ScenarioId { get; set; }
    /// <summary>
    /// 1-based position assigned when scenarios are drawn at random, e.g. 1, 2, 3 for a draw of
    /// three.
    /// </summary>
    public int ScenarioNumber { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ScenarioType { get; set; } = string.Empty;
    public string Difficulty { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the template and passed through; the handler neither sums nor checks it.
    /// </summary>
    public int EstimatedMinutes { get; set; }
    public List<string> Objectives { get; set; } = [];
    public string? SimulationConfigJson { get; set; }
    /// <summary>
    /// The default of 10 applies only when a scenario is built without Points; every template here
    /// sets its own value.
    /// </summary>
    public int Points { get; set; } = 10;
}

/// <summary>
/// Handler for starting a new practical exam
/// </summary>
public class StartPracticalExamCommandHandler : ICommandHandler<StartPracticalExamCommand, StartPracticalExamResult>
{
    /// <summary>
    /// Used both for the certificate query and to add and save the new exam.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Source of the user id; Guid.Empty counts as no signed-in user.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartPracticalExamCommandHandler> _logger;

    /// <summary>
    /// Upper bound for a random draw; a set with fewer templates is returned whole, so a
    /// two-template set gives an exam with two scenarios.
    /// </summary>
    private const int DefaultScenarioCount = 3;

    public StartPracticalExamCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<StartPracticalExamCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the message. For example, a
    /// user with an active practical exam on a certificate that is no longer in progress is told
    /// about the status, not the active exam. Nothing is added to the context until every check has
    /// passed.
    /// </summary>
    public async Task<StartPracticalExamResult> HandleAsync(StartPracticalExamCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty id ends the request before any query runs.
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "User not authenticated" };
            }

            // Get certificate with definition
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.Exams)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.DeletedAt == null, cancellationToken);

            // The query filters out soft-deleted certificates, so a deleted certificate reports
            // not found rather than access denied.
            if (certificate == null)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "Certificate not found" };
            }

            // Ownership is checked after loading, so a missing certificate and another user's
            // certificate produce different messages.
            if (certificate.UserId != userId)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "You do not have access to this certificate" };
            }

            // Any status other than InProgress blocks a new attempt.
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "This certification is no longer in progress" };
            }

            // Check if written exam is passed
            var hasPassedWritten = certificate.Exams.Any(e =>
                e.ExamType == CertificationExamType.Written &&
                e.Status == CertificationExamStatus.Completed &&
                e.Passed == true &&
                e.DeletedAt == null);

            // The exams come through Include with no deletion filter, so the Any above checks
            // DeletedAt itself; only an exam whose Passed is true counts as passed.
            if (!hasPassedWritten)
            {
                return new StartPracticalExamResult
                {
                    Success = false,
                    WrittenExamRequired = true,
                    ErrorMessage = "You must pass the written exam before taking the practical exam"
                };
            }

            // Check for active practical exam
            var activePracticalExam = certificate.Exams
                .Where(e => e.ExamType == CertificationExamType.Practical &&
                           e.Status == CertificationExamStatus.InProgress &&
                           e.DeletedAt == null)
                .OrderByDescending(e => e.StartedAt)
                .FirstOrDefault();

            // If several practical exams are in progress, the one with the latest StartedAt is
            // reported, and no new exam is created.
            if (activePracticalExam != null)
            {
                return new StartPracticalExamResult
                {
                    Success = false,
                    ErrorMessage = "You have an active practical exam in progress. Please complete or abandon it first.",
                    HasActiveExam = true,
                    ExamId = activePracticalExam.Id
                };
            }

            var definition = certificate.CertificationDefinition;
            // The scenario lookup below reads the definition's Code, so a certificate loaded
            // without its definition is rejected here.
            if (definition == null)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "Certification definition not found" };
            }

            // Generate scenarios
            var scenarios = GeneratePracticalScenarios(definition, command.SpecificScenarioId);

            // A specific id that matches no template falls back to a random draw, so this guard
            // fires only when the template set itself is empty.
            if (scenarios.Count == 0)
            {
                return new StartPracticalExamResult { Success = false, ErrorMessage = "No practical scenarios available for this certification" };
            }

            // Calculate attempt number
            var attemptNumber = certificate.Exams.Count(e => e.ExamType == CertificationExamType.Practical && e.DeletedAt == null) + 1;

            // Create the exam
            var scenariosWithStatus = scenarios.Select(s => new
            {
                s.ScenarioId,
                s.ScenarioNumber,
                s.Title,
                s.Description,
                s.ScenarioType,
                s.Difficulty,
                s.EstimatedMinutes,
                s.Objectives,
                s.SimulationConfigJson,
                s.Points,
                Status = "NotStarted",
                Score = (decimal?)null
            }).ToList();

            // The stored copy adds Status "NotStarted" and a null Score to each scenario through
            // the anonymous projection above; the Scenarios list returned to the caller has
            // neither field. No serializer options are passed, so property names are written as
            // declared, e.g. ScenarioId.
            var scenariosJson = JsonSerializer.Serialize(scenariosWithStatus);

            // attemptNumber counts every non-deleted practical exam, including completed ones,
            // plus one: with two earlier attempts it is 3. In-progress exams were rejected above,
            // so none are in that count.
            var exam = CertificationExam.StartPracticalExam(
                certificateId: certificate.Id,
                userId: userId,
                scenariosJson: scenariosJson,
                scenarioCount: scenarios.Count,
                passingScore: definition.PassingScorePractical,
                attemptNumber: attemptNumber);

            _context.CertificationExams.Add(exam);
            // The log line and the success result follow only after the save completes; a failing
            // save goes to the catch block, and no exam id is reported.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Started practical exam {ExamId} for certificate {CertificateId}, attempt #{AttemptNumber}, {ScenarioCount} scenarios",
                exam.Id, command.CertificateId, attemptNumber, scenarios.Count);

            // StartedAt is read from the created entity rather than from the clock here, so it is
            // the value that was saved.
            return new StartPracticalExamResult
            {
                Success = true,
                ExamId = exam.Id,
                Scenarios = scenarios,
                TotalScenarios = scenarios.Count,
                PassingScore = definition.PassingScorePractical,
                AttemptNumber = attemptNumber,
                StartedAt = exam.StartedAt
            };
        }
        catch (Exception ex)
        {
            // Any exception from the query, serialization or save, cancellation of the token
            // included, is logged with the certificate id and returned as a generic failed result
            // instead of propagating.
            _logger.LogError(ex, "Error starting practical exam for certificate {CertificateId}", command.CertificateId);
            return new StartPracticalExamResult { Success = false, ErrorMessage = "An error occurred while starting the practical exam" };
        }
    }

    /// <summary>
    /// Returns one scenario when specificScenarioId matches a template in this certification's set,
    /// otherwise up to DefaultScenarioCount templates in random order. Example: code "LOC" has a
    /// four-template set, so the draw returns three scenarios numbered 1 to 3 and leaves one
    /// template out.
    /// </summary>
    private static List<PracticalScenarioDto> GeneratePracticalScenarios(CertificationDefinition definition, Guid? specificScenarioId)
    {
        // Get scenarios based on certification code
        var scenarioTemplates = GetScenarioTemplatesForCertification(definition.Code);

        // An id that matches no template, such as one from another certification's set or from a
        // renamed title, falls through to the random draw instead of failing.
        if (specificScenarioId.HasValue)
        {
            // Template ids are derived from the scenario title, so an id stored by an earlier
            // attempt matches the same template here.
            var specific = scenarioTemplates.FirstOrDefault(s => s.ScenarioId == specificScenarioId.Value);
            if (specific != null)
            {
                return [specific];
            }
        }

        // Select random scenarios
        return scenarioTemplates
            .OrderBy(_ => Guid.NewGuid())
            .Take(DefaultScenarioCount)
            .Select((s, index) => new PracticalScenarioDto
            {
                ScenarioId = s.ScenarioId,
                ScenarioNumber = index + 1,
                Title = s.Title,
                Description = s.Description,
                ScenarioType = s.ScenarioType,
                Difficulty = s.Difficulty,
                EstimatedMinutes = s.EstimatedMinutes,
                Objectives = s.Objectives,
                SimulationConfigJson = s.SimulationConfigJson,
                Points = s.Points
            })
            .ToList();
    }

    /// <summary>
    /// The code is matched case-insensitively through ToUpperInvariant, so "loc" and "LOC" select
    /// the same set; any code not listed gets the generic set rather than an empty list.
    /// </summary>
    private static List<PracticalScenarioDto> GetScenarioTemplatesForCertification(string certificationCode)
    {
        var templates = certificationCode.ToUpperInvariant() switch
        {
            "LOC" => GetEngineerScenarios(),
            "CON" => GetConductorScenarios(),
            "DSP" => GetDispatcherScenarios(),
            "TWR" => GetTowerOperatorScenarios(),
            "BRK" => GetSwitchmanScenarios(),
            "HST" => GetHostlerScenarios(),
            "YM" => GetYardmasterScenarios(),
            "TM" => GetTrainmasterScenarios(),
            _ => GetGenericScenarios()
        };
        // Each set method builds new objects on every call, so overwriting ScenarioId here does
        // not carry over between requests.
        foreach (var template in templates)
        {
            // The id is the first 16 of the 32 bytes of the SHA-256 hash of the UTF-8 title, so
            // the same title always yields the same Guid. Renaming a title changes its id, and ids
            // stored by earlier attempts then stop matching. Titles within a set must stay
            // distinct, or the lookup's FirstOrDefault returns the first duplicate.
            template.ScenarioId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(template.Title)).AsSpan(0, 16));
        }
        return templates;
    }

    /// <summary>
    /// This set has four templates, the only set larger than DefaultScenarioCount, so each random
    /// draw leaves one out. Points total 100 across all four: a draw that drops Coupling Operations
    /// holds 80, and one that drops a 25-point template holds 75.
    /// </summary>
    private static List<PracticalScenarioDto> GetEngineerScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                // This id is replaced by a stable one derived from the title when the templates
                // are looked up.
                ScenarioId = Guid.NewGuid(),
                Title = "Mainline Run",
                Description = "Complete a mainline run following the timetable while observing speed restrictions and signal aspects.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Follow timetable schedule within 2 minutes",
                    "Observe all speed restrictions",
                    "Stop precisely at designated stations",
                    "Respond correctly to signal aspects"
                ],
                Points = 30
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Emergency Braking",
                Description = "Demonstrate proper emergency braking procedures in response to unexpected obstacles.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 10,
                Objectives =
                [
                    "React within 2 seconds of obstacle detection",
                    "Apply emergency brake correctly",
                    "Report incident to dispatcher",
                    "Follow post-emergency procedures"
                ],
                Points = 25
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Coupling Operations",
                Description = "Perform coupling and uncoupling operations safely and efficiently.",
                ScenarioType = "Simulation",
                Difficulty = "Easy",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Approach at correct speed",
                    "Complete coupling without damage",
                    "Perform brake test",
                    "Verify consist integrity"
                ],
                Points = 20
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Grade Operation",
                Description = "Navigate a heavy train up and down a significant grade safely.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 25,
                Objectives =
                [
                    "Maintain safe speed on descent",
                    "Manage dynamic braking effectively",
                    "Prevent wheel slip on ascent",
                    "Monitor air pressure throughout"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// This set has three templates, equal to DefaultScenarioCount, so a random draw returns all of
    /// them, only reordered; points total 80.
    /// </summary>
    private static List<PracticalScenarioDto> GetConductorScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Passenger Train Departure",
                Description = "Manage a passenger train departure including safety checks and door operations.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Complete pre-departure safety checks",
                    "Manage passenger boarding",
                    "Coordinate with engineer",
                    "Execute safe departure"
                ],
                Points = 30
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Freight Train Inspection",
                Description = "Perform a thorough inspection of a freight consist.",
                ScenarioType = "Checklist",
                Difficulty = "Easy",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Check all cars for defects",
                    "Verify car seals",
                    "Document any issues",
                    "Ensure proper loading"
                ],
                Points = 25
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Emergency Response",
                Description = "Respond to an on-train emergency situation.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Assess situation quickly",
                    "Communicate with appropriate parties",
                    "Ensure passenger safety",
                    "Follow emergency protocols"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// This set also has three templates, returned in full and shuffled by a random draw; points
    /// total 90.
    /// </summary>
    private static List<PracticalScenarioDto> GetDispatcherScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Traffic Management",
                Description = "Manage multiple trains across a busy territory.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 30,
                Objectives =
                [
                    "Route trains safely",
                    "Minimize delays",
                    "Handle meets and passes",
                    "Maintain traffic flow"
                ],
                Points = 35
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Emergency Routing",
                Description = "Reroute traffic due to a track obstruction.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Issue proper blocks and authorities",
                    "Communicate with affected crews",
                    "Optimize alternative routing",
                    "Restore normal operations"
                ],
                Points = 30
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Track Warrant Issuance",
                Description = "Issue track warrants for non-signaled territory.",
                ScenarioType = "Checklist",
                Difficulty = "Medium",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Verify track availability",
                    "Issue warrants with correct limits",
                    "Maintain accurate records",
                    "Cancel warrants properly"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// This set has two templates, so every draw returns both and the exam has two scenarios;
    /// points total 55.
    /// </summary>
    private static List<PracticalScenarioDto> GetTowerOperatorScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Interlocking Operations",
                Description = "Operate an interlocking plant safely and efficiently.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 25,
                Objectives =
                [
                    "Line routes correctly",
                    "Clear signals promptly",
                    "Maintain train register",
                    "Handle conflicting movements"
                ],
                Points = 30
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Manual Block Operations",
                Description = "Operate manual block signals following Rule 251.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Verify block is clear",
                    "Coordinate with adjacent towers",
                    "Maintain block records",
                    "Handle OS reports"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// Both templates are returned by every draw; points total 55.
    /// </summary>
    private static List<PracticalScenarioDto> GetSwitchmanScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Flat Switching",
                Description = "Perform flat switching operations to classify cars.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Sort cars to correct tracks",
                    "Minimize unnecessary moves",
                    "Follow safety procedures",
                    "Complete within time limit"
                ],
                Points = 30
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Industry Spot",
                Description = "Spot cars at an industrial facility.",
                ScenarioType = "Simulation",
                Difficulty = "Easy",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Position cars correctly",
                    "Set and release hand brakes",
                    "Protect fouling points",
                    "Complete paperwork"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// This set has two templates worth 25 points each, 50 in total.
    /// </summary>
    private static List<PracticalScenarioDto> GetHostlerScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Engine Servicing",
                Description = "Service a locomotive including fueling and inspection.",
                ScenarioType = "Checklist",
                Difficulty = "Easy",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Complete safety inspection",
                    "Fuel and sand locomotive",
                    "Check fluids and filters",
                    "Report defects"
                ],
                Points = 25
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Roundhouse Operations",
                Description = "Move locomotives around the roundhouse facility.",
                ScenarioType = "Simulation",
                Difficulty = "Medium",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Navigate turntable safely",
                    "Position engines correctly",
                    "Follow yard limits",
                    "Coordinate with other crews"
                ],
                Points = 25
            }
        ];
    }

    /// <summary>
    /// This set has two templates, 65 points in total.
    /// </summary>
    private static List<PracticalScenarioDto> GetYardmasterScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Yard Coordination",
                Description = "Coordinate all yard operations for a shift.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 30,
                Objectives =
                [
                    "Direct switching crews efficiently",
                    "Build outbound trains on time",
                    "Manage track capacity",
                    "Handle priority shipments"
                ],
                Points = 35
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Traffic Planning",
                Description = "Plan yard operations based on inbound traffic.",
                ScenarioType = "Planning",
                Difficulty = "Medium",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Analyze inbound consists",
                    "Allocate track space",
                    "Schedule crew assignments",
                    "Optimize train departures"
                ],
                Points = 30
            }
        ];
    }

    /// <summary>
    /// This set has two templates, 75 points in total; Expert appears as a difficulty only in this
    /// set.
    /// </summary>
    private static List<PracticalScenarioDto> GetTrainmasterScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Division Management",
                Description = "Manage operations across a division for a 4-hour period.",
                ScenarioType = "Simulation",
                Difficulty = "Expert",
                EstimatedMinutes = 45,
                Objectives =
                [
                    "Coordinate multiple yards",
                    "Handle crew management",
                    "Respond to delays",
                    "Meet performance targets"
                ],
                Points = 40
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Incident Response",
                Description = "Manage response to a significant operational incident.",
                ScenarioType = "Simulation",
                Difficulty = "Hard",
                EstimatedMinutes = 25,
                Objectives =
                [
                    "Assess incident scope",
                    "Coordinate response teams",
                    "Communicate with stakeholders",
                    "Plan recovery operations"
                ],
                Points = 35
            }
        ];
    }

    /// <summary>
    /// Used for any code not listed in the switch; it has two templates, 55 points in total. Its
    /// ScenarioType values are plain strings that nothing here checks against a fixed list.
    /// </summary>
    private static List<PracticalScenarioDto> GetGenericScenarios()
    {
        return
        [
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Basic Operations",
                Description = "Demonstrate basic operational competency.",
                ScenarioType = "Checklist",
                Difficulty = "Easy",
                EstimatedMinutes = 15,
                Objectives =
                [
                    "Follow safety procedures",
                    "Complete assigned tasks",
                    "Communicate effectively",
                    "Document work properly"
                ],
                Points = 25
            },
            new PracticalScenarioDto
            {
                ScenarioId = Guid.NewGuid(),
                Title = "Problem Solving",
                Description = "Resolve an operational challenge.",
                ScenarioType = "Scenario",
                Difficulty = "Medium",
                EstimatedMinutes = 20,
                Objectives =
                [
                    "Identify the problem",
                    "Evaluate options",
                    "Implement solution",
                    "Verify resolution"
                ],
                Points = 30
            }
        ];
    }
}
