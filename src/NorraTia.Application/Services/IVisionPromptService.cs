/*
 * Fetches vision prompts by service and key, either as text or as the entity, and clears the cache
 * either whole or for one prompt.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface IVisionPromptService
{
    Task<string> GetPromptAsync(string service, string promptKey);

    Task<VisionPrompt> GetPromptEntityAsync(string service, string promptKey);

    Task ClearCacheAsync();

    Task ClearCacheAsync(string service, string promptKey);
}
