/*
 * Runs the client's ApiClient, AuthService, UpdateService and ActivityGate against a TestServer
 * whose tokens expire quickly and whose update folder is a fresh temp directory. Each test signs
 * up users through the full register, password, emailed-code sequence before calling authenticated
 * routes, and the update test fills the folder with version-named zips while it runs.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Grass.Client.Services;

namespace Grass.Tests;

/// <summary>
/// On Unix, .NET resolves local app data from XDG_DATA_HOME, and the module initializer runs before
/// any test code, so saved sessions and installs never touch the real profile.
/// </summary>
public static class TestEnvironment
{
    /// <summary>AuthService and UpdateService keep their files under local app data: a temp folder for this run.</summary>
    [ModuleInitializer]
    public static void UseTempAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("grass-client-").FullName);
}

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own server and updates folder.
/// </summary>
public class ClientTests : IAsyncLifetime
{
    private readonly string _updates = Directory.CreateTempSubdirectory("grass-updates-").FullName;
    private TestServer _server = null!;

    /// <summary>
    /// 0.02 minutes is 1.2 seconds, shorter than the 1500 ms wait in the refresh test.
    /// </summary>
    public async Task InitializeAsync() =>
        _server = await TestServer.StartAsync("--TokenLifetimeMinutes=0.02", $"--UpdatesFolder={_updates}");

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // Recursive, because the update test leaves a package folder and zips in it.
        Directory.Delete(_updates, true);
    }

    /// <summary>
    /// The code check needs RequestCodeAsync first, since LastCode reads the code the server issued
    /// for that address.
    /// </summary>
    private async Task<(ApiClient Api, AuthService Auth)> SignInAsync(string email)
    {
        var api = new ApiClient(_server.Url + "/");
        Assert.True((await api.RegisterAsync(email, "long password", "Ann", "Lee")).Success);
        Assert.True((await api.LoginAsync(email, "long password")).Success);
        Assert.True((await api.RequestCodeAsync(email)).Success);
        var session = (await api.VerifyCodeAsync(email, _server.LastCode(email))).Data!;
        var auth = new AuthService();
        auth.SetAuth(session.Token!, session.UserId, session.Email, session.FirstName, session.LastName, session.RetentionDays);
        api.SetAuthToken(session.Token!);
        // Links the client to the AuthService so that a refreshed token lands in auth.Token, which
        // the refresh test compares.
        api.SetAuthService(auth);
        return (api, auth);
    }

    [Fact]
    public async Task SignUpGivesATokenAndAnExpiredOneIsRefreshedOnRetry()
    {
        var (api, auth) = await SignInAsync("ann@x.org");
        Assert.False((await api.LoginAsync("ann@x.org", "wrong password")).Success);
        Assert.Equal("Wrong or expired code", (await api.VerifyCodeAsync("ann@x.org", "000000")).ErrorMessage);
        var first = auth.Token;

        // Outlasts the 1.2-second token lifetime, so the next call is sent with an expired token.
        await Task.Delay(1500);
        var contacts = await api.ListContactsAsync();

        Assert.True(contacts.Success);
        // A successful call with a changed token shows the client refreshed and retried instead of
        // failing.
        Assert.NotEqual(first, auth.Token);
    }

    [Fact]
    public async Task ShareIsCreatedAcceptedAndListed()
    {
        var (owner, _) = await SignInAsync("owner@x.org");
        var (friend, _) = await SignInAsync("friend@x.org");

        var created = await owner.CreateShareAsync("Photos", "friend@x.org");
        Assert.Equal("pending", created.Data!.Status);
        // Only the recipient may accept; the owner's own attempt fails and the share stays pending
        // for the friend.
        Assert.False((await owner.AcceptShareAsync(created.Data.ShareId)).Success);
        var pending = Assert.Single((await friend.ListPendingSharesAsync()).Data!);
        Assert.True((await friend.AcceptShareAsync(pending.ShareId)).Success);

        Assert.Equal("accepted", Assert.Single((await owner.ListSharesAsync()).Data!).Status);
        Assert.Equal("owner@x.org", Assert.Single((await friend.ListSharesAsync()).Data!).SharedByEmail);
    }

    [Fact]
    public void AuthServiceSavesAndReloadsTheSession()
    {
        // SetAuth persists the session, since a separate AuthService instance reads it back below.
        new AuthService().SetAuth("token-1", "user-1", "bo@x.org", "Bo", null, retentionDays: 7);

        var reloaded = new AuthService();
        Assert.True(reloaded.TryLoadSaved());
        Assert.Equal(("token-1", "user-1", "bo@x.org", "Bo", 30), (reloaded.Token, reloaded.UserId, reloaded.UserEmail, reloaded.FirstName, reloaded.RetentionDays));

        // Logout removes the saved session, so a fresh instance finds nothing to load.
        reloaded.Logout();
        Assert.False(new AuthService().TryLoadSaved());
    }

    [Fact]
    public async Task UpdateServiceDownloadsAndUnpacksANewerVersion()
    {
        var api = new ApiClient(_server.Url + "/");
        var logged = new List<string>();
        // The folder holds no zips yet, so Releases is empty, newest has a null Path and the check
        // reports no update.
        Assert.Null(await new UpdateService(api, "1.0.0", logged.Add).CheckAndApplyAsync());

        var release = Path.Combine(_updates, "package");
        Directory.CreateDirectory(release);
        File.WriteAllText(Path.Combine(release, UpdateService.ExeName), "new build");
        ZipFile.CreateFromDirectory(release, Path.Combine(_updates, "1.2.0.zip"));
        // This file is not a real zip, but 1.2.0 sorts above 1.1.0, so only the 1.2.0 package is
        // ever downloaded.
        File.WriteAllText(Path.Combine(_updates, "1.1.0.zip"), "older");

        var exe = await new UpdateService(api, "1.0.0", logged.Add).CheckAndApplyAsync();
        Assert.Equal(Path.Combine(UpdateService.InstallRoot, "1.2.0", UpdateService.ExeName), exe);
        Assert.Equal("new build", File.ReadAllText(exe!));
        // Running 1.2.0 equals the newest release, and newest.Version > running is false, so there
        // is nothing to apply.
        Assert.Null(await new UpdateService(api, "1.2.0", logged.Add).CheckAndApplyAsync());

        new UpdateService(api, "1.2.0", logged.Add).CleanupOldVersions();
        Assert.False(Directory.Exists(Path.Combine(UpdateService.InstallRoot, "1.2.0")));
    }

    [Fact]
    public async Task ActivityGateWaitsUntilTheLastExit()
    {
        // Two entries and one exit leave one activity open, so the 200 ms wait gives false.
        ActivityGate.Enter();
        ActivityGate.Enter();
        ActivityGate.Exit();
        Assert.False(await ActivityGate.WaitForIdleAsync(TimeSpan.FromMilliseconds(200)));

        // Started before the last exit; it completes with true once the open count reaches zero,
        // well within five seconds.
        var waiting = ActivityGate.WaitForIdleAsync(TimeSpan.FromSeconds(5));
        ActivityGate.Exit();
        Assert.True(await waiting);
        Assert.True(ActivityGate.IsIdle);
    }
}
