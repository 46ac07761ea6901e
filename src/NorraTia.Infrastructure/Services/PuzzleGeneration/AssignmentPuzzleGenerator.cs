/*
 * Plain data classes that make up an assignment puzzle payload: a puzzle holds lists of slots,
 * resources and constraints, plus scoring weights and a par score, and none of them carries logic.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.PuzzleGeneration;

/// <summary>
/// Client-facing puzzle payload for assignment puzzles.
/// </summary>
public class AssignmentPuzzle
{
    /// <summary>
    /// A new puzzle starts in the "Management" category unless a caller sets another; PuzzleType
    /// starts empty.
    /// </summary>
    public string PuzzleCategory { get; set; } = "Management";
    public string PuzzleType { get; set; } = string.Empty;
    /// <summary>
    /// Collection properties start as empty lists rather than null, so a freshly built puzzle can
    /// be enumerated at once.
    /// </summary>
    public List<AssignmentSlot> Slots { get; set; } = new();
    public List<AssignmentResource> Resources { get; set; } = new();
    public List<AssignmentConstraint> Constraints { get; set; } = new();
    /// <summary>
    /// A fresh weights object has all four weights at zero until they are assigned.
    /// </summary>
    public ScoringWeights ScoringWeights { get; set; } = new();
    /// <summary>
    /// Left unset, the par score is 0.
    /// </summary>
    public int ParScore { get; set; }
}

public class AssignmentSlot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> RequiredQualifications { get; set; } = new();
    /// <summary>
    /// Priority is free text that defaults to "normal"; DepartureTime stays null when a slot has
    /// none.
    /// </summary>
    public string Priority { get; set; } = "normal";
    public string? DepartureTime { get; set; }
    public int MinHoursRequired { get; set; }
    /// <summary>Net tons the job's cars weigh — physics feasibility input.
    /// 0 when no cars are assigned.</summary>
    public int Tonnage { get; set; }
    /// <summary>Required net horsepower per net ton — physics feasibility input.</summary>
    public decimal RequiredHpPerTon { get; set; }
}

public class AssignmentResource
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public List<string> Qualifications { get; set; } = new();
    /// <summary>
    /// Model and Availability may be null; every numeric property on a resource is zero until
    /// assigned.
    /// </summary>
    public string? Model { get; set; }
    public int HoursRemaining { get; set; }
    public int SeniorityRank { get; set; }
    public int CostPerHour { get; set; }
    public string? Availability { get; set; }
    public int Horsepower { get; set; }
    public decimal FuelEfficiency { get; set; }
    public decimal Reliability { get; set; }
    public int Capacity { get; set; }
}

public class AssignmentConstraint
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Required defaults to false and MaxValue to 0.
    /// </summary>
    public bool Required { get; set; }
    public int MaxValue { get; set; }
}

public class ScoringWeights
{
    public decimal Cost { get; set; }
    public decimal Utilization { get; set; }
    public decimal QualificationMatch { get; set; }
    public decimal Seniority { get; set; }
}
