/*
 * Creates five default vision prompt templates for one organization and saves only those it does
 * not already have. First, every template is built and configured in full: per-index activation,
 * experimental flags, metrics and system audit stamps. Only then is the database queried for the
 * organization's undeleted templates. Each template is matched by position against a parallel
 * array of name and category pairs, and the missing ones are added in a single save. Running the
 * seeder again adds nothing once all five exist.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// Seeds default prompt templates for stratified testing by scale and era
/// </summary>
public static class PromptTemplateSeeder
{
    /// <summary>
    /// Seeds default prompt templates if they don't exist
    /// </summary>
    public static async Task SeedPromptTemplatesAsync(TenantDbContext context, Guid organizationId)
    {
        // Name and category of each default template, in the same order as the list below
        var expectedKeys = new (string Name, string Category)[]
        {
            ("Equipment Identification (Production)", "Identification"),
            ("Condition Assessment (Beta)", "Condition"),
            ("Market Valuation Analysis", "Valuation"),
            ("Scale Detection (Experimental)", "Scale"),
            ("Prototype Matching (Beta)", "Prototype")
        };

        // Each user prompt is a C# verbatim string, where a doubled quote stands for one quote
        // character, so the model receives a plain JSON skeleton with placeholders in angle
        // brackets. List order matters: the setup below addresses templates by index, and the
        // existence check pairs index i with expectedKeys[i].
        var templates = new List<PromptTemplate>
        {
            PromptTemplate.Create(
                organizationId: organizationId,
                name: "Equipment Identification (Production)",
                promptType: "Vision",
                category: "Identification",
                systemPrompt: "You are an expert in identifying model railroad equipment. Your task is to analyze images of model trains and extract detailed information about them. Focus on identifying the railroad company, equipment type, model numbers, manufacturer details, and any visible text or markings. Consider scale, era, and condition of the models.",
                userPromptTemplate: @"Analyze this model railroad equipment image and extract all relevant information. Return a JSON object with the following structure:
{
  ""confidence"": <0-100>,
  ""reportingMark"": ""<reporting mark if visible>"",
  ""roadNumber"": ""<road number>"",
  ""roadName"": ""<railroad name>"",
  ""equipmentType"": ""<type: LOCOMOTIVE, FREIGHT_CAR, PASSENGER_CAR, etc>"",
  ""manufacturer"": ""<model manufacturer>"",
  ""modelType"": ""<specific model designation>"",
  ""scale"": ""<HO, N, O, etc>"",
  ""era"": ""<Era designation or time period>"",
  ""paintScheme"": ""<paint scheme description>"",
  ""visibleText"": [""<array of all visible text>""],
  ""notableFeatures"": [""<array of notable features>""],
  ""identificationCertainty"": ""<high, medium, low>""
}"
            ),

            PromptTemplate.Create(
                organizationId: organizationId,
                name: "Condition Assessment (Beta)",
                promptType: "Vision",
                category: "Condition",
                systemPrompt: "You are an expert in assessing the condition of model railroad equipment. Your task is to identify any physical damage, wear patterns, missing parts, paint defects, and maintenance issues. Provide actionable maintenance recommendations.",
                userPromptTemplate: @"Assess the condition of this model railroad equipment. Return a JSON object with the following structure:
{
  ""overallCondition"": ""<Excellent, Good, Fair, Poor>"",
  ""conditionScore"": <0-100>,
  ""physicalDamage"": [""<list of damage>""],
  ""wearPatterns"": [""<list of wear>""],
  ""missingParts"": [""<list of missing components>""],
  ""paintDefects"": [""<list of paint issues>""],
  ""functionalIssues"": [""<list of operational problems>""],
  ""maintenanceNeeds"": [""<list of maintenance tasks>""],
  ""repairPriority"": ""<High, Medium, Low>""
}"
            ),

            PromptTemplate.Create(
                organizationId: organizationId,
                name: "Market Valuation Analysis",
                promptType: "Vision",
                category: "Valuation",
                systemPrompt: "You are an expert in valuing model railroad collectibles. Your task is to estimate market value based on manufacturer, model, scale, era, condition, rarity, and current market trends. Consider both new and secondary market prices.",
                userPromptTemplate: @"Analyze this model railroad equipment for valuation purposes. Return a JSON object with the following structure:
{
  ""estimatedValue"": {
    ""low"": <number>,
    ""mid"": <number>,
    ""high"": <number>,
    ""currency"": ""USD""
  },
  ""valuationFactors"": {
    ""manufacturer"": ""<manufacturer name>"",
    ""rarityScore"": <0-100>,
    ""conditionImpact"": ""<percentage impact>"",
    ""marketDemand"": ""<High, Medium, Low>""
  },
  ""confidence"": <0-100>
}"
            ),

            PromptTemplate.Create(
                organizationId: organizationId,
                name: "Scale Detection (Experimental)",
                promptType: "Vision",
                category: "Scale",
                systemPrompt: "You are an expert in identifying model railroad scales. Your task is to determine the scale of equipment by analyzing proportions, details, and any reference objects in the image. Common scales: Z (1:220), N (1:160), HO (1:87), S (1:64), O (1:48), G (1:22.5).",
                userPromptTemplate: @"Determine the scale of this model railroad equipment. Return a JSON object with the following structure:
{
  ""detectedScale"": ""<scale designation>"",
  ""scaleRatio"": ""<ratio like 1:87>"",
  ""confidence"": <0-100>,
  ""detectionMethod"": ""<how scale was determined>"",
  ""referenceObjects"": [""<objects used for reference>""]
}"
            ),

            PromptTemplate.Create(
                organizationId: organizationId,
                name: "Prototype Matching (Beta)",
                promptType: "Vision",
                category: "Prototype",
                systemPrompt: "You are an expert in railroad history and prototype matching. Your task is to identify the real-world railroad equipment that this model represents. Consider railroad company, era, equipment type, and historical context.",
                userPromptTemplate: @"Identify the real-world prototype for this model railroad equipment. Return a JSON object with the following structure:
{
  ""prototypeIdentified"": <true/false>,
  ""prototype"": {
    ""railroad"": ""<railroad company>"",
    ""equipmentClass"": ""<class designation>"",
    ""buildDate"": ""<year or range>"",
    ""builder"": ""<manufacturer>"",
    ""historicalRole"": ""<purpose/usage>""
  },
  ""modelAccuracy"": {
    ""accuracyScore"": <0-100>,
    ""deviations"": [""<differences from prototype>""]
  },
  ""confidence"": <0-100>
}"
            )
        };

        // Activate the first one (Equipment Identification - Production)
        templates[0].Activate();
        // Templates 0 and 2 are activated and receive a nonzero second argument to UpdateMetrics.
        // Templates 1, 3 and 4 are flagged experimental instead and receive zero there.
        templates[0].UpdateMetrics(1850, 92.5m, 6000, 0.000450m);
        
        // Set metrics on the others
        templates[1].IsExperimental = true; // Condition (Beta)
        templates[1].UpdateMetrics(2100, 0m, 6500, 0.000500m);
        
        templates[2].Activate(); // Valuation - Active
        templates[2].UpdateMetrics(2250, 87.3m, 7000, 0.000525m);
        // Only the valuation template is set to version 2. The others keep whatever version
        // PromptTemplate.Create gives them.
        templates[2].CurrentVersionNumber = 2;
        
        templates[3].IsExperimental = true; // Scale (Experimental)
        templates[3].UpdateMetrics(1650, 0m, 5200, 0.000400m);
        
        templates[4].IsExperimental = true; // Prototype (Beta)
        templates[4].UpdateMetrics(2400, 0m, 7300, 0.000550m);

        // Set creation timestamps
        var now = DateTime.UtcNow;
        // Every template gets the same UTC instant for both timestamps and the literal "system" as
        // creator and updater, replacing any values Create may have set.
        foreach (var template in templates)
        {
            template.CreatedAt = now;
            template.UpdatedAt = now;
            template.CreatedBy = "system";
            template.UpdatedBy = "system";
        }

        // Check if templates already exist
        var existingTemplates = await context.PromptTemplates
            .Where(pt => pt.OrganizationId == organizationId && pt.DeletedAt == null)
            .Select(pt => new { pt.Name, pt.Category })
            .ToListAsync();

        // Only add templates that don't exist
        var templatesToAdd = new List<PromptTemplate>();
        // The existing rows are loaded once, limited to this organization and to rows with no
        // DeletedAt, and only name and category are read. A soft-deleted template with a default's
        // name is therefore not in that list, so the default is added again.
        for (var i = 0; i < templates.Count; i++)
        {
            // The key comes from expectedKeys by position rather than from templates[i], so both
            // arrays must keep the same order and length. A template list longer than the key
            // array would throw IndexOutOfRangeException here.
            var (expectedName, expectedCategory) = expectedKeys[i];
            // A match needs both name and category. For example, an existing "Market Valuation
            // Analysis" row in category "Valuation" skips index 2 and the other four are added.
            // The same name under another category does not count.
            var exists = existingTemplates.Any(et => et.Name == expectedName && et.Category == expectedCategory);
            if (!exists)
            {
                templatesToAdd.Add(templates[i]);
            }
        }

        // When all five already exist the list is empty and no save happens. Otherwise the missing
        // templates are written in one SaveChangesAsync call, and templates that were built but
        // not added are discarded.
        if (templatesToAdd.Any())
        {
            await context.PromptTemplates.AddRangeAsync(templatesToAdd);
            await context.SaveChangesAsync();
        }
    }
}
