/*
 * Checks how utility links are read: rdp links become an mstsc /v argument with any port kept, and
 * the SSH and SMB runners refuse links of another scheme.
 */
using Stratus.WindowsClient.Utility;

namespace StratusWindowsClient.Tests;

public class UtilityUriTests
{
    [Theory]
    [InlineData("rdp://desktop.example", "/v:desktop.example")]
    [InlineData("rdp://10.1.2.3:3390", "/v:10.1.2.3:3390")]
    [InlineData("ssh://desktop.example", null)]
    [InlineData("desktop.example", null)]
    public void RdpUriGivesMstscArguments(string uri, string expected)
    {
        // Any other scheme, or no scheme at all, gives null.
        Assert.Equal(expected, RdpUriParser.Parser(uri));
    }

    [Fact]
    public void SshAndSmbRejectOtherUris()
    {
        Assert.Throws<ArgumentException>(() => SshUri.Run("rdp://host.example", IntPtr.Zero));
        Assert.Throws<ArgumentException>(() => SmbUri.Run("ssh://host.example/share"));
        // Text that is not a URI fails earlier, with UriFormatException, and Assert.Throws
        // requires that exact type.
        Assert.Throws<UriFormatException>(() => SmbUri.Run("not a uri"));
    }
}
