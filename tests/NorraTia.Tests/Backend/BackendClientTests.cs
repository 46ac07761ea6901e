/*
 * Starts BackendStandIn on a free loopback port for each test and drives the desktop BackendClient
 * against it: password sign-in, a refused password, browser sign-in by code, and restoring a saved
 * session. Sessions are kept by an EncryptedFileTokenStore in a temp directory that belongs to the
 * test. Once signed in, the remote layout catalog and the editor writer read the seeded layout and
 * place a cell on it. Each test starts its own host and disposes it at the end, and Dispose
 * removes the token directory.
 */
using Microsoft.AspNetCore.Builder;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Tests.Backend;

/// <summary>The desktop's BackendClient and remote catalogs against the backend stand-in (stubs/Backend, its seed.json) on a free loopback port.</summary>
public sealed class BackendClientTests : IDisposable
{
    /// <summary>
    /// The layout the host's default seed contains; the catalog assertions compare against this id.
    /// </summary>
    private static readonly Guid SeededLayoutId = Guid.Parse("cdf8f774-7323-4eea-954f-11d69d9f2847");
    private static readonly Guid SeededPanelId = Guid.Parse("5ed23572-a3bd-45ae-bfaf-ee9b737ba6d0");
    /// <summary>
    /// xUnit builds the class once per test, so each test gets its own token directory and one
    /// test's saved session never reaches another.
    /// </summary>
    private readonly string _authDirectory = Directory.CreateTempSubdirectory("norratia-auth-").FullName;

    public void Dispose() => Directory.Delete(_authDirectory, recursive: true);

    private static async Task<WebApplication> StartStandInAsync()
    {
        // Port 0 lets the OS pick a free port, read back from app.Urls after StartAsync; the
        // Warning level keeps request logs out of the test output.
        var app = BackendStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Every client made here shares the same token directory, which is how a later client finds
    /// the session an earlier one saved.
    /// </summary>
    private BackendClient NewClient() => new(tokenStore: new EncryptedFileTokenStore(_authDirectory));

    [Fact]
    public async Task Signing_in_lists_the_seeded_layout_through_the_remote_layout_catalog()
    {
        await using var app = await StartStandInAsync();
        var backend = NewClient();

        var result = await backend.SignInAsync(app.Urls.First(), "operator@norratia.test", "railroad");
        var layouts = await new RemoteLayoutCatalog(backend).GetLayoutsAsync();

        Assert.True(result.Success, result.Error);
        Assert.Equal(("Pat Operator", "Cedar Valley Model Railroad Club"), (backend.DisplayName, backend.OrganizationName));
        // Assert.Single checks there is exactly one layout and returns it for the record
        // comparison.
        Assert.Equal(new LayoutListItem(SeededLayoutId, "Cedar Valley Subdivision", "HO"), Assert.Single(layouts));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_leaves_the_desktop_signed_out()
    {
        await using var app = await StartStandInAsync();
        var backend = NewClient();

        var result = await backend.SignInAsync(app.Urls.First(), "operator@norratia.test", "not-the-password");

        Assert.Equal((false, "Wrong e-mail or password."), (result.Success, result.Error));
        Assert.False(backend.IsSignedIn);
        // After the refusal the catalog returns an empty list rather than failing.
        Assert.Empty(await new RemoteLayoutCatalog(backend).GetLayoutsAsync());
    }

    [Fact]
    public async Task Browser_sign_in_completes_once_the_code_is_approved_on_the_verification_page()
    {
        await using var app = await StartStandInAsync();
        var backend = NewClient();
        using var browser = new HttpClient();

        var challenge = await backend.BeginDeviceSignInAsync(app.Urls.First());
        // Started before the approval and awaited after it, so the completion is pending while the
        // code is approved elsewhere.
        var completion = backend.CompleteDeviceSignInAsync();
        // A separate HttpClient plays the browser, posting the user code and credentials as a form
        // to the verification URI the challenge returned.
        using var approval = await browser.PostAsync(challenge!.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = challenge.UserCode, ["email"] = "operator@norratia.test", ["password"] = "railroad",
        }));
        var result = await completion;

        Assert.True(result.Success, result.Error);
        Assert.Single(await new RemoteLayoutCatalog(backend).GetLayoutsAsync());
    }

    [Fact]
    public async Task A_saved_session_is_restored_at_the_next_start_until_sign_out()
    {
        await using var app = await StartStandInAsync();
        // This first client signs in and leaves its session in the shared directory; the client
        // itself is not kept.
        await NewClient().SignInAsync(app.Urls.First(), "operator@norratia.test", "railroad");

        var restarted = NewClient();
        // A new client restores from the saved files alone, including the base URL checked below.
        var restored = await restarted.RestoreAsync();
        var layouts = await new RemoteLayoutCatalog(restarted).GetLayoutsAsync();
        await restarted.SignOutAsync();

        Assert.True(restored);
        Assert.Equal(app.Urls.First(), restarted.BaseUrl);
        Assert.Single(layouts);
        // After SignOutAsync, a client over the same directory has nothing to restore.
        Assert.False(await NewClient().RestoreAsync());
    }

    [Fact]
    public async Task A_session_ended_by_sign_out_is_not_restored_from_a_copy_of_the_saved_session()
    {
        await using var app = await StartStandInAsync();
        var backend = NewClient();
        await backend.SignInAsync(app.Urls.First(), "operator@norratia.test", "railroad");
        var copy = Directory.CreateTempSubdirectory("norratia-auth-copy-").FullName;
        // Copies the saved session files before sign-out, so the copy still holds them afterwards.
        foreach (var file in Directory.GetFiles(_authDirectory)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

        await backend.SignOutAsync();
        var fromCopy = new BackendClient(tokenStore: new EncryptedFileTokenStore(copy));
        var restored = await fromCopy.RestoreAsync();
        Directory.Delete(copy, recursive: true);

        // Restore fails although the copied files are unchanged, so signing out does more than
        // delete the local files.
        Assert.False(restored);
        Assert.False(fromCopy.IsSignedIn);
    }

    [Fact]
    public async Task A_cell_placed_in_the_track_editor_is_on_the_switchboard_when_it_is_read_again()
    {
        await using var app = await StartStandInAsync();
        var backend = NewClient();
        await backend.SignInAsync(app.Urls.First(), "operator@norratia.test", "railroad");
        var writer = new RemoteLayoutEditorWriter(backend);

        // Places a cell named T1 of element type 2 at column 5, row 3 of the seeded panel and
        // keeps its returned id.
        var cellId = await writer.CreateCellAsync(new CreateCellRequest(SeededPanelId, 5, 3, SwitchboardBand.Turnout, ElementTypeId: 2) { Name = "T1" });
        var moved = await writer.MoveCellAsync(new MoveCellRequest(cellId, 6, 4, []) { PanelId = SeededPanelId });
        var document = await new RemoteLayoutEditorCatalog(backend).GetDocumentAsync(SeededLayoutId);

        Assert.True(moved);
        var cell = Assert.Single(Assert.Single(document!.Panels).Cells, c => c.CellId == cellId);
        // Row 4 and column 6 come from the move; "turnout-right" is the code the backend reports
        // for element type 2.
        Assert.Equal((4, 6, "turnout-right", "T1"), (cell.Row, cell.Col, cell.Code, cell.Name));
    }
}
