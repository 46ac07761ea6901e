namespace NorraTia.App.ViewModels;

/// <summary>
/// The sparse login flow: one email form doubles as signup (a fresh email shows
/// name/password fields inline) and Google/GitHub run device-code; then org,
/// then layout (the designed post-login flow is Orgs → Layouts
/// → Gadgets). Password reset/forgot is deliberately absent — accounts are
/// recovered through the provider email or an org admin. The selected org and
/// layout are threaded forward so every screen shows the connection path
/// (ORG / LAYOUT in the status bar). Every choice hangs off the Command Center
/// button.
/// </summary>
public enum LoginPage
{
    /// <summary>
    /// Declared in flow order: sign-in, device code, org, then layout.
    /// </summary>
    SignIn,
    DeviceCode,
    OrgSelect,
    LayoutSelect,
}
