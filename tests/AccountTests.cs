using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AlleLix;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Dralevel.Tests;

/// Runs a class's tests in the order of their names, for tests that build on AuthManager's state.
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// The account jobs through the real AuthManager, the sign-in service and browser stand-ins
/// (tests/run.sh starts them), on the temporary App.DataDir.
[TestCaseOrderer("Dralevel.Tests.ByName", "Dralevel.Tests")]
public class AccountTests
{
    static readonly AuthManager Auth = AuthManager.Instance;

    static string TokenFile(string id = "") => Path.Combine(App.DataDir, id.Length == 0 ? "auth.dralevel" : "auth.dralevel." + id);

    static string Email(AuthTokens tokens)
    {
        var payload = tokens.Api.Split('.')[1].Replace('-', '+').Replace('_', '/');
        return (string)JsonNode.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')))!["email"]!;
    }

    [Fact]
    public async Task A_WithoutAnAccountTheAddressIsHome()
    {
        Assert.False(Auth.HasAccount);
        Assert.Equal(AppUrl.Home, await AppUrl.ResolveAsync(null!));
        Assert.False(AppUrl.Known);
    }

    [Fact]
    public async Task B_SignsInWithAnEmail()
    {
        await Auth.SignInAsync(AuthDirectory.Dralevel, null!, "ann@example.org");
        var ann = Assert.Single(Auth.Accounts);
        Assert.Equal(("ann@example.org", "dralevel", ann.Id), (ann.Email, ann.Dir, Auth.ActiveId));
        Assert.Equal("ann@example.org", Email(await Auth.GetTokensAsync(null!, silentOnly: true)));
        Assert.True(File.Exists(TokenFile()));

        await Auth.SignInAsync(AuthDirectory.Dralevel, null!, "bob@example.org");
        Assert.Equal(["ann@example.org", "bob@example.org"], Auth.Accounts.Select(a => a.Email));
        Assert.Equal(Auth.Accounts[1].Id, Auth.ActiveId);
        Assert.True(File.Exists(TokenFile(ann.Id)));
    }

    [Fact]
    public async Task C_SwitchesBetweenAccounts()
    {
        var (ann, bob) = (Auth.Accounts[0], Auth.Accounts[1]);
        Assert.False(await Auth.SwitchToAsync("unknown"));
        Assert.False(await Auth.SwitchToAsync(bob.Id));
        Assert.True(await Auth.SwitchToAsync(ann.Id));
        Assert.True(File.Exists(TokenFile(bob.Id)) && !File.Exists(TokenFile(ann.Id)));
        Assert.Equal("ann@example.org", Email(await Auth.GetTokensAsync(null!, silentOnly: true)));
        Assert.True(await Auth.SwitchToAsync(bob.Id));
        Assert.Equal("bob@example.org", Email(await Auth.GetTokensAsync(null!, silentOnly: true)));
    }

    [Fact]
    public async Task D_WithoutACachedIdTokenTheRefreshTokenGetsAFreshOne()
    {
        var restarted = new AuthManager();
        Assert.Equal(Auth.ActiveId, restarted.ActiveId);
        Assert.Equal("bob@example.org", Email(await restarted.GetTokensAsync(null!, silentOnly: true)));
    }

    [Fact]
    public async Task E_ResolvesTheAddressOfTheSignedInUser()
    {
        Assert.Equal("https://app.example/bob%40example.org/v21.html", await AppUrl.ResolveAsync(null!));
        Assert.True(AppUrl.Known);
        AppUrl.Reset();
        Assert.Equal((AppUrl.Home, false), (AppUrl.Current, AppUrl.Known));

        // Ann's stored sign-in no longer unseals, so the lookup's silent token request fails.
        var ann = Auth.Accounts[0];
        File.WriteAllBytes(TokenFile(ann.Id), RandomNumberGenerator.GetBytes(64));
        Assert.True(await Auth.SwitchToAsync(ann.Id));
        Assert.Equal(AppUrl.Home, await AppUrl.ResolveAsync(null!));
        Assert.False(AppUrl.Known);
        Assert.True(await Auth.SwitchToAsync(Auth.Accounts[1].Id));
    }

    static async Task<List<JsonObject>> Update(string name, int size)
    {
        var installer = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(Path.Combine(Environment.GetEnvironmentVariable("INSTALLER_DIR")!, name), installer);
        var events = new List<JsonObject>();
        await UpdateManager.InstallAsync("https://downloads.dralevel.com/" + name, null!, e => { events.Add(e); return Task.CompletedTask; });
        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "dralevel-update", name)));
        return events;
    }

    [Fact]
    public async Task F_DownloadsAndLaunchesAnUpdate()
    {
        // Application.Current needs WinRT, which this machine lacks. The WinRT module whose
        // constructor then fails would still be finalized and crash the test host: one that
        // needs no finalizing is put in its place first.
        var module = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
        var unused = RuntimeHelpers.GetUninitializedObject(module);
        GC.SuppressFinalize(unused);
        module.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, unused);

        var events = await Update("setup.exe", 2_000_000);
        var states = events.Select(e => ((string)e["state"]!, (double?)e["progress"])).ToList();
        Assert.Equal("downloading", states[0].Item1);
        Assert.True(states[0].Item2 < 1);
        int done = states.IndexOf(("downloading", 1));
        Assert.Equal(("installing", null), states[done + 1]);
        // What follows the launch, Application.Current.Exit(), is not asserted.
        var command = File.ReadAllLines(Environment.GetEnvironmentVariable("POWERSHELL_LOG")!);
        Assert.Equal(["-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command"], command[..5]);
        Assert.Contains("Start-Process -FilePath '" + Path.Combine(Path.GetTempPath(), "dralevel-update", "setup.exe") + "'", command[5]);
        Assert.EndsWith("Start-Process -FilePath '" + Environment.ProcessPath + "'", command[5]);
    }

    [Fact]
    public async Task G_RefusesATooSmallInstaller()
    {
        var error = (await Update("small.exe", 500_000)).Last();
        Assert.Equal(("error", "Downloaded installer is too small to be valid."), ((string)error["state"]!, (string)error["message"]!));
    }

    [Fact]
    public async Task I_SignsOutToTheNextAccountThenClearsAll()
    {
        var ann = Auth.Accounts[0];
        Assert.True(await Auth.SignOutAsync());
        Assert.Equal(ann, Assert.Single(Auth.Accounts));
        Assert.Equal(ann.Id, Auth.ActiveId);

        Assert.False(await Auth.SignOutAsync());
        Assert.Empty(Auth.Accounts);
        Assert.False(Auth.HasAccount);
        Assert.Empty(Directory.GetFiles(App.DataDir, "auth.dralevel*"));
        await Assert.ThrowsAsync<AuthServerException>(() => Auth.GetTokensAsync(null!, silentOnly: true));
    }

    [Fact]
    public async Task J_CancelsASignInTheBrowserLeftUnanswered()
    {
        Environment.SetEnvironmentVariable("BROWSER_CLOSES_TAB", "1");
        try
        {
            var signIn = Auth.SignInAsync(AuthDirectory.Dralevel, null!, "carl@example.org");
            await Task.Delay(500);
            Assert.False(signIn.IsCompleted);
            Auth.CancelSignIn();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn);
            Assert.Empty(Auth.Accounts);
        }
        finally { Environment.SetEnvironmentVariable("BROWSER_CLOSES_TAB", null); }
    }
}
