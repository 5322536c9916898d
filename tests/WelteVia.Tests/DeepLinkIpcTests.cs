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

        Assert.True(SpinWait.SpinUntil(() => DeepLinkIpc.TrySend("evnovia://servers\n"), 15000));
        Assert.True(received.TryTake(out var first, 5000));
        Assert.Equal("evnovia://servers", first);

        // The server re-arms after each link, so a later start is heard too. A busy test host
        // may take a moment to arm it, hence the retries; off Windows a send made while the
        // previous server closes can be lost, so it is retried until heard.
        string? second = null;
        Assert.True(SpinWait.SpinUntil(() => DeepLinkIpc.TrySend("evnovia://garage") && received.TryTake(out second, 1000), 15000));
        Assert.Equal("evnovia://garage", second);
    }
}
