/*
 * Stores one organization's rules for member search and directory display, starting from a closed
 * default and switched on or off through two methods that keep AllowMemberSearch and Visibility in
 * step.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Configuration for club/railfan organization member search visibility
    /// </summary>
    public class ClubMemberSearchSettings : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;
        
        public bool AllowMemberSearch { get; set; }
        public bool AllowPublicDirectory { get; set; }
        public MemberSearchVisibility Visibility { get; set; }
        public bool ShowMemberPhotos { get; set; } = true;
        public bool ShowMemberEmails { get; set; }
        public bool ShowMemberPhones { get; set; }
        public string? SearchMessage { get; set; }
        
        /// <summary>
        /// The default turns search and the public directory off and hides emails and phones, but
        /// leaves member photos shown.
        /// </summary>
        public static ClubMemberSearchSettings CreateDefault(Guid organizationId)
        {
            return new ClubMemberSearchSettings
            {
                OrganizationId = organizationId,
                AllowMemberSearch = false,
                AllowPublicDirectory = false,
                Visibility = MemberSearchVisibility.Disabled,
                ShowMemberPhotos = true,
                ShowMemberEmails = false,
                ShowMemberPhones = false,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        public void EnableMemberSearch(MemberSearchVisibility visibility)
        {
            AllowMemberSearch = true;
            Visibility = visibility;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Resets Visibility to Disabled along with the flag, so search can only be turned back on
        /// by choosing a visibility again.
        /// </summary>
        public void DisableMemberSearch()
        {
            AllowMemberSearch = false;
            Visibility = MemberSearchVisibility.Disabled;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
