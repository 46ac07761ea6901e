namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Interface style variations for different aesthetic preferences.
    /// </summary>
    public enum InterfaceStyle
    {
        /// <summary>
        /// Modern clean interface with standard web styling.
        /// </summary>
        Modern = 0,

        /// <summary>
        /// Terminal/monospace style inspired by text-based interfaces.
        /// </summary>
        Terminal = 1,

        /// <summary>
        /// Victorian aesthetic with brass fixtures and period-appropriate styling.
        /// </summary>
        Victorian = 2,
        ModernDark = 3,
        Legacy = 4
    }
}
