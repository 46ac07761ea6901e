/*
 * One row in a list of creator applications, with identity, status, applied date and a summary of
 * platform reach. The public page path is derived from the slug as in CreatorAccountDto.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Creators
{
    public class CreatorApplicationListDto
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string? PublicSlug { get; set; }
        public string? PublicPageUrl => PublicSlug != null ? $"/creator/{PublicSlug}" : null;
        public bool IsLinkedToUser { get; set; }
        public CreatorStatus Status { get; set; }
        public string StatusDisplay => Status.ToString();
        public DateTime AppliedAt { get; set; }
        public int? EstimatedTotalAudience { get; set; }
        /// <summary>
        /// PlatformCount, TopPlatform and TopPlatformFollowers are plain values set by the caller,
        /// not computed from links here.
        /// </summary>
        public int PlatformCount { get; set; }
        public string? TopPlatform { get; set; }
        public int TopPlatformFollowers { get; set; }
    }
}
