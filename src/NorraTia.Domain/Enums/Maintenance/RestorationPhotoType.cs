namespace NorraTia.Domain.Enums.Maintenance;

/// <summary>
/// Type of a restoration photo.
/// </summary>
public enum RestorationPhotoType
{

}
