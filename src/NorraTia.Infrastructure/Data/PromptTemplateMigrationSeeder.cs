/*
 * Copies prompt rows from the VisionPrompts table into PromptTemplate records for one
 * organization, and skips the work once a GPT-4o Vision template exists. The method picks an
 * organization and reads up to six vision prompt rows by service and key. Each GPT-4o row that
 * exists becomes its own template, while the two Gemini rows are merged into one. All templates
 * are then saved together in a single SaveChangesAsync call. Absent rows produce no template, and
 * an empty batch writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// Migration script to migrate existing vision prompts to PromptTemplate system
/// </summary>
public static class PromptTemplateMigrationSeeder
{
    /// <summary>
    /// Migrates vision prompts to PromptTemplates if not already done
    /// </summary>
    public static async Task MigrateVisionPromptsToTemplatesAsync(TenantDbContext context)
    {
        // Check if prompts already migrated
        var hasTemplates = await context.PromptTemplates
            .IgnoreQueryFilters()
            .AnyAsync(pt => pt.Name.Contains("GPT-4o") && pt.Category == "Vision");

        // Because the check above uses IgnoreQueryFilters, templates hidden by any global query
        // filter still count as already migrated and end the run.
        if (hasTemplates)
        {
            return; // Already migrated
        }

        // Get system organization ID (first organization)
        var systemOrgId = await context.Organizations
            .Where(o => o.DeletedAt == null)
            .Select(o => o.Id)
            .FirstOrDefaultAsync();

        // FirstOrDefaultAsync over a Guid projection returns Guid.Empty when no undeleted
        // organization exists, which is how the empty case is detected. The query has no OrderBy,
        // so when several organizations exist, the database decides which one owns the templates.
        if (systemOrgId == Guid.Empty)
        {
            throw new InvalidOperationException("No organizations found. Cannot seed prompt templates.");
        }

        // Templates are only collected here and written together at the end. An exception while
        // reading prompts leaves nothing saved.
        var templates = new List<PromptTemplate>();

        // GPT-4o System Prompt
        var gpt4oSystemPrompt = await context.VisionPrompts
            .Where(p => p.Service == "GPT4o" && p.PromptKey == "system_prompt")
            .FirstOrDefaultAsync();

        // A missing row is skipped rather than treated as an error. The user-prompt templates
        // below also reuse this row's content.
        if (gpt4oSystemPrompt != null)
        {
            templates.Add(new PromptTemplate
            {
                OrganizationId = systemOrgId,
                Name = "GPT-4o Vision System Prompt",
                Description = gpt4oSystemPrompt.Description ?? "System prompt for GPT-4o vision analysis with 75+ years railroad expertise",
                PromptType = "Vision",
                Category = "Vision",
                Status = "Active",
                SystemPrompt = gpt4oSystemPrompt.Content,
                UserPromptTemplate = string.Empty, // System prompts don't have user templates
                EstimatedTokens = 500,
                EstimatedCost = 0.00125m,
                CurrentVersionNumber = gpt4oSystemPrompt.Version,
                CreatedAt = gpt4oSystemPrompt.CreatedAt,
                UpdatedAt = gpt4oSystemPrompt.UpdatedAt
            });
        }

        // GPT-4o User Prompt (Single Image)
        var gpt4oUserSinglePrompt = await context.VisionPrompts
            .Where(p => p.Service == "GPT4o" && p.PromptKey == "user_prompt_single")
            .FirstOrDefaultAsync();

        if (gpt4oUserSinglePrompt != null)
        {
            // The GPT-4o system text is copied into this template as well, or an empty string if
            // the system row was not found. The single-image template therefore carries both
            // halves of the prompt.
            templates.Add(new PromptTemplate
            {
                OrganizationId = systemOrgId,
                Name = "GPT-4o Vision Single Image Prompt",
                Description = gpt4oUserSinglePrompt.Description ?? "User prompt for GPT-4o single-image analysis",
                PromptType = "Vision",
                Category = "Vision",
                Status = "Active",
                SystemPrompt = gpt4oSystemPrompt?.Content ?? string.Empty,
                UserPromptTemplate = gpt4oUserSinglePrompt.Content,
                EstimatedTokens = 200,
                EstimatedCost = 0.0005m,
                CurrentVersionNumber = gpt4oUserSinglePrompt.Version,
                CreatedAt = gpt4oUserSinglePrompt.CreatedAt,
                UpdatedAt = gpt4oUserSinglePrompt.UpdatedAt
            });
        }

        // GPT-4o User Prompt (Multiple Images)
        var gpt4oUserMultiplePrompt = await context.VisionPrompts
            .Where(p => p.Service == "GPT4o" && p.PromptKey == "user_prompt_multiple")
            .FirstOrDefaultAsync();

        if (gpt4oUserMultiplePrompt != null)
        {
            // Variables maps IMAGE_COUNT to its {{IMAGE_COUNT}} placeholder, and DefaultValues
            // holds 6 for it. Both are JSON strings stored as they are.
            templates.Add(new PromptTemplate
            {
                OrganizationId = systemOrgId,
                Name = "GPT-4o Vision Multiple Images Prompt",
                Description = gpt4oUserMultiplePrompt.Description ?? "User prompt for GPT-4o multi-image analysis with cross-validation",
                PromptType = "Vision",
                Category = "Vision",
                Status = "Active",
                SystemPrompt = gpt4oSystemPrompt?.Content ?? string.Empty,
                UserPromptTemplate = gpt4oUserMultiplePrompt.Content,
                Variables = "{\"IMAGE_COUNT\": \"{{IMAGE_COUNT}}\"}",
                DefaultValues = "{\"IMAGE_COUNT\": \"6\"}",
                EstimatedTokens = 250,
                EstimatedCost = 0.000625m,
                CurrentVersionNumber = gpt4oUserMultiplePrompt.Version,
                CreatedAt = gpt4oUserMultiplePrompt.CreatedAt,
                UpdatedAt = gpt4oUserMultiplePrompt.UpdatedAt
            });
        }

        // GPT-4o Response Schema
        var gpt4oResponseSchema = await context.VisionPrompts
            .Where(p => p.Service == "GPT4o" && p.PromptKey == "response_schema")
            .FirstOrDefaultAsync();

        if (gpt4oResponseSchema != null)
        {
            // The schema row has no prompt text. Its content goes into Variables, and both prompt
            // fields are left empty.
            templates.Add(new PromptTemplate
            {
                OrganizationId = systemOrgId,
                Name = "GPT-4o Vision Response Schema",
                Description = gpt4oResponseSchema.Description ?? "JSON schema for GPT-4o structured output (56 fields)",
                PromptType = "Vision",
                Category = "Vision",
                Status = "Active",
                SystemPrompt = string.Empty,
                UserPromptTemplate = string.Empty,
                Variables = gpt4oResponseSchema.Content, // Store schema as variables
                EstimatedTokens = 100,
                EstimatedCost = 0.00025m,
                CurrentVersionNumber = gpt4oResponseSchema.Version,
                CreatedAt = gpt4oResponseSchema.CreatedAt,
                UpdatedAt = gpt4oResponseSchema.UpdatedAt
            });
        }

        // Gemini System Prompt
        var geminiSystemPrompt = await context.VisionPrompts
            .Where(p => p.Service == "Gemini" && p.PromptKey == "system")
            .FirstOrDefaultAsync();

        var geminiUserPrompt = await context.VisionPrompts
            .Where(p => p.Service == "Gemini" && p.PromptKey == "user")
            .FirstOrDefaultAsync();

        // The Gemini template is created only when both rows exist; one row without the other
        // yields nothing.
        if (geminiSystemPrompt != null && geminiUserPrompt != null)
        {
            // CurrentVersionNumber takes the higher of the two versions, e.g. system version 2 and
            // user version 4 give 4. CreatedAt comes from the system row, while UpdatedAt is the
            // current UTC time rather than a copied value.
            templates.Add(new PromptTemplate
            {
                OrganizationId = systemOrgId,
                Name = "Gemini Vision System and User Prompt",
                Description = geminiSystemPrompt.Description ?? "System and user prompt for Gemini vision analysis",
                PromptType = "Vision",
                Category = "Vision",
                Status = "Active",
                SystemPrompt = geminiSystemPrompt.Content,
                UserPromptTemplate = geminiUserPrompt.Content,
                EstimatedTokens = 400,
                EstimatedCost = 0m,
                CurrentVersionNumber = Math.Max(geminiSystemPrompt.Version, geminiUserPrompt.Version),
                CreatedAt = geminiSystemPrompt.CreatedAt,
                UpdatedAt = DateTime.UtcNow
            });
        }

        // Save all templates
        if (templates.Count > 0)
        {
            // AddRangeAsync only tracks the new entities. Nothing reaches the database until
            // SaveChangesAsync writes the whole batch in one call.
            await context.PromptTemplates.AddRangeAsync(templates);
            await context.SaveChangesAsync();
        }
    }
}
