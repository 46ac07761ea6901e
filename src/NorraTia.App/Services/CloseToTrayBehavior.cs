using Avalonia.Controls;

namespace NorraTia.App.Services;

/// <summary>
/// Decides what a main-window close request means for a tray-resident NorraTia.
/// </summary>
/// <remarks>
/// <para>
/// The shell lives in the tray, so nothing should be able to quit it by closing the window.
/// The one thing that <i>must</i> win that argument is the single-instance second-launch
/// path: <see cref="AppLifetime.RequestActivation"/> closes the window programmatically right
/// before shutting the process down, so honouring <see cref="IsProgrammatic"/> here is what
/// keeps a second launch terminating instead of being intercepted back to the tray.
/// </para>
/// <para>
/// Kept as static helpers over plain booleans rather than a method on the window itself, so
/// the rule is unit-testable without standing up Avalonia.
/// </para>
/// </remarks>
public static class CloseToTrayBehavior
{
  /// <summary>
  /// Returns <see langword="true"/> when the close request was intercepted and converted
  /// into a hide-to-tray, and so must not go on to close the window.
  /// </summary>
  public static bool HandleClosing(
      WindowCloseReason reason,
      bool isProgrammatic,
      Action<bool> setCancel,
      Action hide)
  {
    // Programmatic is the single-instance termination path; any reason other than the
    // window's own close (application or OS shutdown, an owner closing) goes through;
    // only the user's X is demoted to "leave the tray".
    if (reason != WindowCloseReason.WindowClosing || isProgrammatic)
    {
      return false;
    }

    // Cancelling keeps the window alive so the tray can show it again. Hiding without cancelling
    // would let the close still go through.
    setCancel(true);
    hide();
    // True tells the caller the close was converted to a hide and must not continue.
    return true;
  }
}
