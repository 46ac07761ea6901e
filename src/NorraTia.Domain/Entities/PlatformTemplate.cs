using System;
using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// A platform-wide template whose published versions are kept in
    /// <see cref="PlatformTemplateVersion"/>.
    /// </summary>
    public class PlatformTemplate
    {
        [Key]
        public int TemplateId { get; set; }
    }
}
