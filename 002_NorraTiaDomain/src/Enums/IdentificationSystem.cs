namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Railway identification and numbering systems for global rolling stock.
    /// </summary>
    public enum IdentificationSystem
    {
        /// <summary>Auto-detect based on country/region.</summary>
        AutoDetect = 0,

        /// <summary>Association of American Railroads (North America).</summary>
        AAR = 1,

        /// <summary>International Union of Railways (Europe).</summary>
        UIC = 2,

        /// <summary>Chinese railway numbering system.</summary>
        Chinese = 3,

        /// <summary>Japanese railway numbering system.</summary>
        Japanese = 4,

        /// <summary>Indian Railways classification system.</summary>
        Indian = 5,

        /// <summary>Organisation for Co-operation between Railways (Eastern Europe/Russia).</summary>
        OSJD = 6,

        /// <summary>Australian railway classification.</summary>
        Australian = 7,

        /// <summary>URVIS numbering system.</summary>
        URVIS = 8,

        /// <summary>Custom/proprietary numbering.</summary>
        Custom = 99
    }
}
