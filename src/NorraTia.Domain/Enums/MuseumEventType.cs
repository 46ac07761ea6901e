namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Specializes the operational type of a museum event.
    /// </summary>
    public enum MuseumEventType
    {
        /// <summary>
        /// PhotoCharter is 0, the default for an unset event type.
        /// </summary>
        PhotoCharter = 0,
        Excursion = 1,
        SpecialEvent = 2,
        MaintenanceDay = 3,
        OpenHouse = 4,
        EducationalProgram = 5,
        Fundraiser = 6,
        MemberEvent = 7
    }
}
