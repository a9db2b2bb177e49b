/*
 * Checks how UrlUtils.CheckURL turns a typed server address into the base /cmsweb URL.
 */
using Launcher.util;
using Xunit;

namespace Launcher.Tests;

public class UrlUtilsTests
{
    /// <summary>
    /// A bare host gets https, port 8080 gets http, port 443 stays https, and any path is replaced
    /// by /cmsweb.
    /// </summary>
    [Theory]
    [InlineData("cosima.example.com", "https://cosima.example.com/cmsweb")]
    [InlineData("cosima.example.com:8080", "http://cosima.example.com:8080/cmsweb")]
    [InlineData("cosima.example.com:443", "https://cosima.example.com:443/cmsweb")]
    [InlineData("https://cosima.example.com/cmsweb/app/index.html", "https://cosima.example.com/cmsweb")]
    [InlineData("http://127.0.0.1:8080/", "http://127.0.0.1:8080/cmsweb")]
    public void CheckUrlNormalisesTheTypedAddress(string typed, string expected)
    {
        Assert.Equal(expected, UrlUtils.CheckURL(typed));
    }
}
