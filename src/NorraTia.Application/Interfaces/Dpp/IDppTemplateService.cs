using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Message template and automation service for quick replies and auto-response rules.
/// </summary>
public interface IDppTemplateService
{
    #region Message Templates

    /// <summary>
    /// Gets message templates for an organization, optionally filtered by category.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="category">Optional category filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of message templates</returns>
    Task<List<DppMessageTemplate>> GetTemplatesAsync(
        Guid organizationId, 
        string? category = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a template by shortcut.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="shortcut">Template shortcut</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Template matching the shortcut, or null if not found</returns>
    Task<DppMessageTemplate?> GetTemplateByShortcutAsync(
        Guid organizationId, 
        string shortcut,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new message template.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="name">Template name</param>
    /// <param name="content">Template content</param>
    /// <param name="category">Template category (optional)</param>
    /// <param name="shortcut">Keyboard shortcut (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created template</returns>
    Task<DppMessageTemplate> CreateTemplateAsync(
        Guid organizationId, 
        string name, 
        string content,
        string? category = null, 
        string? shortcut = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing message template.
    /// </summary>
    /// <param name="templateId">Template ID</param>
    /// <param name="name">Updated name</param>
    /// <param name="content">Updated content</param>
    /// <param name="category">Updated category</param>
    /// <param name="shortcut">Updated shortcut</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated template</returns>
    Task<DppMessageTemplate> UpdateTemplateAsync(
        Guid templateId, 
        string name, 
        string content,
        string? category, 
        string? shortcut,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a message template.
    /// </summary>
    /// <param name="templateId">Template ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task DeleteTemplateAsync(
        Guid templateId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies variables to a template's content and returns the resulting message.
    /// </summary>
    /// <param name="templateId">Template ID</param>
    /// <param name="variables">Variables to substitute</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Content with variables substituted</returns>
    Task<string> ApplyTemplateAsync(
        Guid templateId, 
        Dictionary<string, string> variables,
        CancellationToken cancellationToken = default);

    #endregion

    #region Auto-Response Rules

    /// <summary>
    /// Gets all auto-response rules for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>All auto-response rules</returns>
    Task<List<DppAutoResponse>> GetAutoResponsesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new auto-response rule.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="name">Rule name</param>
    /// <param name="triggerType">Trigger type</param>
    /// <param name="triggerCondition">Trigger condition (depends on type)</param>
    /// <param name="templateId">Template to respond with</param>
    /// <param name="platforms">Platforms this applies to (platform flags)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created auto-response rule</returns>
    Task<DppAutoResponse> CreateAutoResponseAsync(
        Guid organizationId, 
        string name,
        DppAutoResponseTrigger triggerType, 
        string triggerCondition,
        Guid templateId, 
        int platforms,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing auto-response rule.
    /// </summary>
    /// <param name="ruleId">Rule ID</param>
    /// <param name="name">Updated name</param>
    /// <param name="triggerType">Updated trigger type</param>
    /// <param name="triggerCondition">Updated condition</param>
    /// <param name="templateId">Updated template</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated auto-response rule</returns>
    Task<DppAutoResponse> UpdateAutoResponseAsync(
        Guid ruleId,
        string? name,
        DppAutoResponseTrigger? triggerType,
        string? triggerCondition,
        Guid? templateId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an auto-response rule.
    /// </summary>
    /// <param name="ruleId">Rule ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task DeleteAutoResponseAsync(
        Guid ruleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds a matching auto-response rule for a message based on platform and content.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="platform">Platform the message comes from</param>
    /// <param name="messageType">Message type (DM, Comment, etc.)</param>
    /// <param name="content">Message content to match against</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Matching auto-response rule, or null if no match</returns>
    Task<DppAutoResponse?> FindMatchingAutoResponseAsync(
        Guid organizationId, 
        DppPlatform platform,
        DppInboxMessageType messageType, 
        string content,
        CancellationToken cancellationToken = default);

    #endregion
}
