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

[TestCaseOrderer("Dralevel.Tests.ByName", "Dralevel.Tests")]
public class AccountTests
{
    [Fact]
    public async Task A_WithoutAnAccountTheAddressIsHome()
    {
        Assert.False(AuthManager.Instance.HasAccount);
        Assert.Equal(AppUrl.Home, await AppUrl.ResolveAsync(null!));
        Assert.False(AppUrl.Known);
    }
}
