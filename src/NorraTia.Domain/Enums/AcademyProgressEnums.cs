namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Enum representing academy content types.
    /// </summary>
    public enum ModuleContentType
    {
        /// <summary>
        /// Video is 0, the default for an unset content type.
        /// </summary>
        Video = 0,
        Interactive = 1,
        Document = 2,
        Quiz = 3,
        ReadingMaterial = 4,
        Simulation = 5,
        MicroQuiz = 6
    }

    /// <summary>
    /// Enum representing academy progress status.
    /// </summary>
    public enum ModuleProgressStatus
    {
        /// <summary>
        /// NotStarted is 0, so progress with no status set reads as not started.
        /// </summary>
        NotStarted = 0,
        InProgress = 1,
        Completed = 2,
        Skipped = 3,
        Passed = 4
    }
}
