using System.Runtime.Serialization;
using TordeTra.Shared;

namespace TordeTra.Tests;

public class MessageCommandTests
{
    [Fact]
    public void WireStringsUseEnumMemberValueOrName()
    {
        Assert.Equal("forced-disconnect;true;gw", ServiceEvent.forcedDisconnect.BuildMessage("true", "gw"));
        Assert.Equal("connectionStatusUpdate", ServiceEvent.connectionStatusUpdate.BuildMessage());
        Assert.Equal("issueToken;a;b", UpdaterCommand.issueToken.BuildMessage("a", "b"));
    }
}
