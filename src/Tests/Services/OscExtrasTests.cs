using TERMinator.Linux.Services;
using Xunit;

namespace TERMinator.Tests.Services;

public class OscExtrasTests
{
    [Theory]
    [InlineData("https://bbs.example/files?x=1", true)]
    [InlineData("mailto:sysop@bbs.example", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("x-custom-handler://run", false)]
    [InlineData("https://user:pw@bbs.example/", false)]
    [InlineData("https://bbs.example/a b", false)]
    [InlineData("--new-window", false)]
    public void IsAllowedUriPassesOnlyPlainWebAndMailLinks(string url, bool allowed) =>
        Assert.Equal(allowed, OscExtras.IsAllowedUri(url));

    [Theory]
    [InlineData("a1B2-c3_d4", true)]
    [InlineData("short", false)]
    [InlineData("token;link=0", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    public void IsLinkTokenTakesOnlySafeTokens(string token, bool ok) =>
        Assert.Equal(ok, OscExtras.IsLinkToken(token));
}
