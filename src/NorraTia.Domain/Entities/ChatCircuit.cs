using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a logical chat grouping (circuit/channel/topic).
    /// </summary>
    public class ChatCircuit : BaseEntity, ITenantEntity
    {
        /// <summary>
        /// The organization ID this circuit belongs to (for multi-tenant RLS).
        /// </summary>
        public Guid OrganizationId { get; set; }

        /// <summary>
        /// Name of the chat circuit/channel.
        /// </summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Topic or description of the circuit.
        /// </summary>
        public string? Topic { get; private set; }

        /// <summary>
        /// Type of chat circuit (Public, Private, Group).
        /// </summary>
        public string Type { get; private set; } = "Public";

        /// <summary>
        /// Whether this chat circuit is archived.
        /// </summary>
        public bool IsArchived { get; private set; } = false;

        /// <summary>
        /// Navigation property to the Organization.
        /// </summary>
        public virtual Organization? Organization { get; set; }

        /// <summary>
        /// Private so channels are built through Create.
        /// </summary>
        private ChatCircuit() { }

        /// <summary>
        /// Creates a new chat circuit.
        /// </summary>
        public static ChatCircuit Create(Guid organizationId, string name, string? topic = null, string type = "Public")
        {
            // The Id is assigned here rather than left to the store, so it is known before saving.
            // Name and Type are not validated; Type is free text defaulting to "Public".
            return new ChatCircuit
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                Name = name,
                Topic = topic,
                Type = type,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Updates the circuit details.
        /// </summary>
        public void Update(string name, string? topic)
        {
            // Name is stored without checks; an empty name is accepted here.
            Name = name;
            Topic = topic;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Archives the circuit.
        /// </summary>
        public void Archive()
        {
            IsArchived = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Unarchives the circuit.
        /// </summary>
        public void Unarchive()
        {
            IsArchived = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
