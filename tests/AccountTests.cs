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
    public async Task H_SignsOutToTheNextAccountThenClearsAll()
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
    public async Task I_CancelsASignInTheBrowserLeftUnanswered()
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
