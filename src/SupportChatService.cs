using Microsoft.Web.WebView2.Core;

namespace WelteVia.Services;

/// <summary>
/// The support-chat iframe the site embeds. Its frame navigations stay inside the page instead of
/// opening in the system browser, so HostBridge asks whether a frame URI is the chat's origin.
/// The chat is served from the support host of the site in use (support.&lt;site host&gt;, the
/// convention BehaviourTelemetry classifies as support), so it follows a staging site too.
/// </summary>
public sealed class SupportChatService
{
    private readonly string _scheme;
    private readonly string _host;
    private readonly int _port;

    public SupportChatService(CoreWebView2 webView, AuthService auth, Uri expectedOrigin)
    {
        // The view and the sign-in are HostBridge's; nothing the chat frame needs is taken from
        // them here.
        _scheme = expectedOrigin.Scheme;
        _host = "support." + expectedOrigin.Host;
        _port = expectedOrigin.Port;
    }

    /// <summary>True when the URI is on the support chat's origin; false for anything that is not
    /// an absolute URI.</summary>
    public bool IsCurrentOrigin(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && string.Equals(u.Scheme, _scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(u.Host, _host, StringComparison.OrdinalIgnoreCase)
        && u.Port == _port;
}
