namespace NorraTia.Application.Interfaces;

/// <summary>
/// Direction requirements for contact activation.
/// </summary>
public enum ContactDirection
{
    /// <summary>
    /// Both is 0, so by default a contact fires in either direction.
    /// </summary>
    Both,
    Forward,
    Reverse
}
