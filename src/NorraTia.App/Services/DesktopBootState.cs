namespace NorraTia.App.Services;

/// <summary>
/// The boot outcome as a process-wide fact, because two different places need it and they
/// should not have to carry it by threading state together.
/// </summary>
public static class DesktopBootState
{
  /// <summary>
  /// <see cref="BootResult.Offline"/> until boot has finished, so a screen that reads this
  /// through constructor injection always gets the type's default rather than a null
  /// reference — ViewModels are resolved before <see cref="DesktopBootstrapper.BootAsync"/>
  /// returns, so injecting the snapshot object itself would freeze whatever was known at
  /// registration time.
  /// </summary>
  public static BootResult Result { get; set; } = BootResult.Offline;
}
