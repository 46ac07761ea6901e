/*
 * Runs a staged sign-in flow: the submit command either loads an offline session file or
 * authenticates online, then narrows down organizations and layouts, skipping any choice page that
 * would offer one option or none. Password sign-in and browser device-code sign-in both lead into
 * LoadOrganizationsAsync, which hands off to LoadLayoutsAsync, and the finishing paths raise
 * Completed, after selecting a layout in the layout context where one is known. CurrentPage
 * decides which panel the view shows, and IsBusy is raised around awaited service calls. Every
 * service is optional; a missing one makes its step a no-op or yields an empty list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Drives the Login → Org Select → Layout Select flow.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// Any of these services may be null; each method checks before use or substitutes an empty
    /// result.
    /// </summary>
    private readonly IAuthService? _auth;
    private readonly IOrganizationCatalog? _organizations;
    private readonly ILayoutCatalog? _layouts;
    private readonly ICurrentLayoutContext? _layoutContext;
    private readonly IBriefcaseLoader? _briefcaseLoader;
    private readonly IBriefcaseContext? _briefcase;
    private readonly IFilePicker? _filePicker;
    /// <summary>
    /// URL opened in the browser for device sign-in, kept so OpenBrowserAsync can reopen the same
    /// page later.
    /// </summary>
    private string? _verificationUriComplete;
    /// <summary>
    /// Lets CancelDevice stop the pending approval wait; a new source replaces it on each device
    /// sign-in attempt.
    /// </summary>
    private CancellationTokenSource? _deviceCts;

    /// <summary>
    /// With every service null, an online submit finds no auth, then zero organizations and zero
    /// layouts, so it reaches Complete without selecting anything; a disconnected submit completes
    /// immediately.
    /// </summary>
    public LoginViewModel() : this(auth: null, organizations: null, layouts: null, layoutContext: null) { }

    public LoginViewModel(IAuthService? auth, IOrganizationCatalog? organizations, ILayoutCatalog? layouts,
        ICurrentLayoutContext? layoutContext, IBriefcaseLoader? briefcaseLoader = null,
        IBriefcaseContext? briefcase = null, IFilePicker? filePicker = null)
    {
        _auth = auth;
        _organizations = organizations;
        _layouts = layouts;
        _layoutContext = layoutContext;
        _briefcaseLoader = briefcaseLoader;
        _briefcase = briefcase;
        _filePicker = filePicker;
        Environments = new ObservableCollection<EnvironmentOption>
        {
            new("Production", "https://www.norratia.com"),
            new("Test", "https://test.norratia.com"),
            new("Development", "http://localhost:5146"),
        };
        // Index 2 makes Development the preselected environment.
        _selectedEnvironment = Environments[2];

        Connections = new ObservableCollection<ConnectionOption>
        {
            new("Online", "Sign in and connect live", ConnectionMode.Online),
            new("Disconnected", "Load a session file for offline use", ConnectionMode.Disconnected),
        };
        // Online is the default mode, so ActionLabel starts as "Sign In".
        _selectedConnection = Connections[0];
    }

    public event EventHandler? Completed;
    public event EventHandler? QuitRequested;

    public ObservableCollection<EnvironmentOption> Environments { get; }
    public ObservableCollection<ConnectionOption> Connections { get; }
    public ObservableCollection<OrganizationOption> Organizations { get; } = new();
    public ObservableCollection<LayoutOption> Layouts { get; } = new();

    [ObservableProperty] private EnvironmentOption? _selectedEnvironment;
    /// <summary>
    /// SelectedMode, IsOnlineMode and ActionLabel are computed from this selection, so they are
    /// re-raised whenever it changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SelectedMode))]
    [NotifyPropertyChangedFor(nameof(IsOnlineMode))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [ObservableProperty] private ConnectionOption? _selectedConnection;
    [ObservableProperty] private OrganizationOption? _selectedOrganization;
    [ObservableProperty] private LayoutOption? _selectedLayout;
    /// <summary>
    /// Each page flag is computed from CurrentPage, so all four must be re-raised for the view to
    /// switch panels.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsSignIn))]
    [NotifyPropertyChangedFor(nameof(IsDeviceCode))]
    [NotifyPropertyChangedFor(nameof(IsOrgSelect))]
    [NotifyPropertyChangedFor(nameof(IsLayoutSelect))]
    [ObservableProperty] private LoginPage _currentPage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _userCode;
    [ObservableProperty] private string? _verificationUri;
    [ObservableProperty] private string? _deviceStatus;
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsSignIn => CurrentPage == LoginPage.SignIn;
    public bool IsDeviceCode => CurrentPage == LoginPage.DeviceCode;
    public bool IsOrgSelect => CurrentPage == LoginPage.OrgSelect;
    public bool IsLayoutSelect => CurrentPage == LoginPage.LayoutSelect;
    /// <summary>
    /// A null connection counts as Online.
    /// </summary>
    public ConnectionMode SelectedMode => SelectedConnection?.Mode ?? ConnectionMode.Online;
    public bool IsOnlineMode => SelectedMode == ConnectionMode.Online;
    public string ActionLabel => SelectedMode != ConnectionMode.Online ? "Load Session" : "Sign In";
    public string Tagline => "COLLECT  ·  LEARN  ·  OPERATE";
    public string VersionText => "RailCommand v1.0  |  PRIDADOR LLC  |  2026";

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Clears any error from a previous attempt before this one starts.
        ErrorMessage = null;

        if (SelectedMode == ConnectionMode.Disconnected)
        {
            await LoadBriefcaseAsync();
            return;
        }

        // Real auth when the service is wired; otherwise fall straight through to org select.
        if (_auth is not null && SelectedEnvironment is { } env)
        {
            // The device flow starts only when both fields are blank; filling in either one sends
            // a password sign-in instead.
            if (string.IsNullOrWhiteSpace(Email) && string.IsNullOrWhiteSpace(Password))
            {
                // No login info → open a browser session and watch for approval in the background.
                await BeginDeviceSignInAsync(env.Url);
                return;
            }

            IsBusy = true;
            var result = await _auth.SignInAsync(env.Url, Email, Password);
            IsBusy = false;
            if (!result.Success)
            {
                ErrorMessage = result.Error ?? "Sign in failed.";
                return;
            }
        }

        // Also reached when no auth service is wired or no environment is selected, skipping
        // authentication entirely.
        await LoadOrganizationsAsync();
    }

    private async Task BeginDeviceSignInAsync(string baseUrl)
    {
        if (_auth is null) return;

        IsBusy = true;
        var challenge = await _auth.BeginDeviceSignInAsync(baseUrl);
        IsBusy = false;
        if (challenge is null)
        {
            ErrorMessage = "Couldn't start browser sign-in. Check the environment and try again.";
            return;
        }

        UserCode = challenge.UserCode;
        VerificationUri = challenge.VerificationUri;
        // Prefers the complete verification URI and falls back to the plain one when it is empty.
        _verificationUriComplete = string.IsNullOrEmpty(challenge.VerificationUriComplete)
            ? challenge.VerificationUri
            : challenge.VerificationUriComplete;
        DeviceStatus = "Waiting for you to approve in your browser…";
        CurrentPage = LoginPage.DeviceCode;

        if (!string.IsNullOrEmpty(_verificationUriComplete))
            await _auth.OpenExternalAsync(_verificationUriComplete);

        // Cancels any earlier wait before starting a new one, so only the latest attempt can
        // complete.
        _deviceCts?.Cancel();
        _deviceCts = new CancellationTokenSource();
        var result = await _auth.CompleteDeviceSignInAsync(_deviceCts.Token);

        DeviceStatus = null;
        if (!result.Success)
        {
            CurrentPage = LoginPage.SignIn;
            // A wait cancelled by CancelDevice returns to sign-in without an error; any other
            // failure shows the service's error.
            ErrorMessage = _deviceCts.IsCancellationRequested ? null : result.Error;
            return;
        }

        await LoadOrganizationsAsync();
    }

    [RelayCommand]
    private async Task OpenBrowserAsync()
    {
        if (_auth is not null && !string.IsNullOrEmpty(_verificationUriComplete))
            await _auth.OpenExternalAsync(_verificationUriComplete);
    }

    [RelayCommand]
    private void CancelDevice()
    {
        _deviceCts?.Cancel();
        DeviceStatus = null;
        CurrentPage = LoginPage.SignIn;
    }

    private async Task LoadBriefcaseAsync()
    {
        // Without a picker, loader and briefcase context, disconnected mode completes at once with
        // nothing mounted.
        if (_filePicker is null || _briefcaseLoader is null || _briefcase is null)
        {
            Complete();
            return;
        }

        var path = await _filePicker.PickRspkgAsync();
        // A cancelled or empty pick returns quietly, leaving the user on the sign-in page with no
        // error.
        if (string.IsNullOrEmpty(path)) return;

        IsBusy = true;
        var result = await _briefcaseLoader.LoadAsync(path);
        IsBusy = false;

        // Both a success flag and a non-null briefcase are required; otherwise the service's
        // error, or a default message, is shown.
        if (!result.Success || result.Briefcase is null)
        {
            ErrorMessage = result.Error ?? "That briefcase couldn't be opened.";
            return;
        }

        _briefcase.Mount(result.Briefcase);
        // A layout is selected only when the briefcase carries an id; a missing name becomes
        // "Offline Layout".
        if (result.Briefcase.LayoutId is { } layoutId)
            _layoutContext?.Select(layoutId, result.Briefcase.LayoutName ?? "Offline Layout");
        Complete();
    }

    [RelayCommand]
    private async Task OrgContinueAsync()
    {
        await LoadLayoutsAsync();
    }

    [RelayCommand]
    private void LayoutContinue()
    {
        // With no layout selected, the flow still completes but leaves the layout context
        // untouched.
        if (SelectedLayout is { } layout)
            _layoutContext?.Select(layout.Item.Id, layout.Item.Name);
        Complete();
    }

    [RelayCommand]
    private void Quit() => QuitRequested?.Invoke(this, EventArgs.Empty);

    private async Task LoadOrganizationsAsync()
    {
        var orgs = await SafeLoad(() => _organizations?.GetOrganizationsAsync() ?? Task.FromResult<IReadOnlyList<OrganizationInfo>>(Array.Empty<OrganizationInfo>()));
        // Zero or one organization skips the org page and goes straight to layouts; no
        // organization is explicitly chosen in that case.
        if (orgs.Count <= 1)
        {
            await LoadLayoutsAsync();
            return;
        }

        Organizations.Clear();
        foreach (var org in orgs) Organizations.Add(new OrganizationOption(org));
        // Preselects the home organization, or the first one when none is marked home.
        SelectedOrganization = Organizations.FirstOrDefault(o => o.Info.IsHome) ?? Organizations[0];
        CurrentPage = LoginPage.OrgSelect;
    }

    private async Task LoadLayoutsAsync()
    {
        var layouts = await SafeLoad(() => _layouts?.GetLayoutsAsync() ?? Task.FromResult<IReadOnlyList<LayoutListItem>>(Array.Empty<LayoutListItem>()));
        // Zero layouts completes with nothing selected; exactly one is selected automatically; two
        // or more show the picker with the first preselected.
        if (layouts.Count == 0)
        {
            Complete();
            return;
        }

        if (layouts.Count == 1)
        {
            _layoutContext?.Select(layouts[0].Id, layouts[0].Name);
            Complete();
            return;
        }

        Layouts.Clear();
        foreach (var layout in layouts) Layouts.Add(new LayoutOption(layout));
        SelectedLayout = Layouts[0];
        CurrentPage = LoginPage.LayoutSelect;
    }

    private void Complete() => Completed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs a catalog load with IsBusy raised, turns a null task or any exception into an empty
    /// list, and always clears IsBusy in finally, so callers only ever branch on Count.
    /// </summary>
    private async Task<IReadOnlyList<T>> SafeLoad<T>(Func<Task<IReadOnlyList<T>>> load)
    {
        IsBusy = true;
        try
        {
            var task = load();
            // The delegate's task is null-checked before awaiting, and a null task gives an empty
            // list rather than an error.
            return task is null ? Array.Empty<T>() : await task;
        }
        catch { return Array.Empty<T>(); }
        finally { IsBusy = false; }
    }
}
