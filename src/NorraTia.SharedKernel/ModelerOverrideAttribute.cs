namespace NorraTia.SharedKernel;

/// <summary>
/// Marks an entity class whose rows a modeler may override for a layout or tenant.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ModelerOverrideAttribute : Attribute
{
}
