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
        None = 9,
        Unknown = 10,
        NAR = 11,
        China = 12,
        Japan = 13,
        India = 14,
        Russia = 15,
        Australia = 16,
        UrVIS = 17,
        ETRMS = 18,
        ChineseStandard = 19,
        JapaneseStandard = 20,
        IndianRailways = 21,
        AARMark = 22,
        Proprietary = 23,
        ChineseModel = 24,
        JapaneseJNR = 25,
        NorthAmerica = 26,
        Europe = 27,
        TrainController = 28,
        RMCS = 29,
        Aar = AAR,
        AAR_UMR = 31,
        ChinaRailway = 32,
        JapanRailway = 33,
        Osjd = 34,
        Uic = 35,
        Urvis = 36,

        /// <summary>Custom/proprietary numbering.</summary>
        Custom = 99
    }
}
