using System.Collections.Concurrent;
using WelteVia.Services;

namespace WelteVia.Tests;

public class DeepLinkIpcTests
{
    [Fact]
    public void LinkSentByASecondStartReachesTheFirstOneAfterAnother()
    {
        // No first instance listening: the second start is told to run as the first.
        Assert.False(DeepLinkIpc.TrySend("evnovia://servers"));

        var received = new BlockingCollection<string>();
        DeepLinkIpc.StartServer(received.Add);

        // The server re-arms after each link, so a later start is heard too.
        Assert.True(DeepLinkIpc.TrySend("evnovia://servers\n"));
        Assert.True(received.TryTake(out var first, 5000));
        Assert.Equal("evnovia://servers", first);

        Assert.True(DeepLinkIpc.TrySend("evnovia://garage"));
        Assert.True(received.TryTake(out var second, 5000));
        Assert.Equal("evnovia://garage", second);
    }
}
