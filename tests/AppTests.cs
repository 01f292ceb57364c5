using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AlleLix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dralevel.Tests;

/// <summary>
/// Module initializers run before any test, so the variable is set before anything reads
/// App.DataDir.
/// </summary>
static class TestData
{
    // AuthManager keeps its files in App.DataDir: never the real user's folder.
    [ModuleInitializer]
    internal static void UseATemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("data").FullName);
}

public class AppTests
{
    /// <summary>
    /// Emails are trimmed and compared without case; "a@" has no domain and falls back to Dralevel.
    /// </summary>
    [Theory]
    [InlineData(" Someone@Dralevel.com ", AuthDirectory.Company)]
    [InlineData("a@", AuthDirectory.Dralevel)]
    // Tenant discovery through the stand-in, which tests/run.sh tells that contoso.example is the company's.
    [InlineData("someone@contoso.example", AuthDirectory.Company)]
    [InlineData("someone@other.example", AuthDirectory.Dralevel)]
    public async Task PicksTheDirectoryForAnEmail(string email, AuthDirectory expected) =>
        Assert.Equal(expected, await AuthManager.DirectoryForEmailAsync(email));

    [Fact]
    public void ComparesOnlyHostAndPathWithTheCurrentAddress()
    {
        var current = new Uri(AppUrl.Current);
        // A query string, host case and an unparseable address are all checked here; bad input
        // gives false rather than an exception.
        Assert.True(AppUrl.IsCurrent(AppUrl.Current + "?tab=tcp"));
        Assert.True(AppUrl.IsCurrent("https://" + current.Host.ToUpperInvariant() + current.AbsolutePath));
        Assert.False(AppUrl.IsCurrent("https://" + current.Host + "/other.html"));
        Assert.False(AppUrl.IsCurrent("https://other.example" + current.AbsolutePath));
        Assert.False(AppUrl.IsCurrent("not a url"));
    }

    [Theory]
    [InlineData("http://dralevel.com/setup.exe")]
    [InlineData("https://notdralevel.com/setup.exe")]
    [InlineData("https://dralevel.com/setup.zip")]
    public async Task RefusesAnUpdateFromAnotherAddress(string url)
    {
        var events = new List<JsonObject>();
        await UpdateManager.InstallAsync(url, null!, e => { events.Add(e); return Task.CompletedTask; });
        // A refusal reports exactly one error event and nothing else.
        var error = Assert.Single(events);
        Assert.Equal(("error", "Unexpected installer address."), ((string)error["state"]!, (string)error["message"]!));
    }
}
