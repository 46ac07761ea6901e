namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Club/interchange member roles.
    /// </summary>
    public enum MemberRole
    {
        /// <summary>
        /// Member is 0, the default. Values rise with authority up to Owner.
        /// </summary>
        Member = 0,
        Admin = 1,
        Owner = 2,
        Manager = 3,
        Viewer = 4
    }
}
