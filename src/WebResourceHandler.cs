using System.IO;
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace WelteVia.Services;

/// <summary>
/// Serves the local HTML5 UI (packaged under WebRoot/ as an embedded resource)
/// over a virtual host origin, rather than file:// URLs.
///
/// Files are enumerated off the embedded resource manifest case-insensitively
/// at startup - Windows filesystems are not reliably case-sensitive, so by the
/// time a request arrives the browser may have requested any casing. Normalize
/// the request path before indexing into the map; do not assume the request
/// matches the on-disk casing.
/// </summary>
internal static class WebResourceHandler
{
    private static readonly Assembly Asm = typeof(WebResourceHandler).Assembly;

    // Built once from the real embedded-resource manifest. Maps the normalized
    // resource name (e.g. "WebRoot/assets/app.css", matched case-insensitively)
    // -> the exact resource name the assembly knows it by.
    private static readonly Dictionary<string, string> ResourceMap = BuildResourceMap();

    // Content-Security-Policy header - emitted on every HTML response served
    // from the virtual-host mapping. Same-origin script/style/font, https for
    // images and media. No script-src 'unsafe-inline' or 'unsafe-eval'.
    private const string ContentSecurityPolicy =
        "default-src 'self'; " +
        "script-src 'self'; " +
        "style-src 'self' 'unsafe-inline'; " +
        "font-src 'self'; " +
        "img-src 'self' data: https:; " +
        "media-src 'self' https:; " +
        "connect-src 'self'; " +
        // Pages from the service's own site and its custom scheme may be framed in-app.
        "frame-src https://portal.example https://*.portal.example evnovia:; " +
        "object-src 'none'; " +
        "base-uri 'none'; " +
        "frame-ancestors 'none'";

    private static Dictionary<string, string> BuildResourceMap()
    {
        // Keys compare case-insensitively, so "/Index.HTML" and "/index.html" resolve to the same
        // resource.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resourceName in Asm.GetManifestResourceNames())
        {
            // Only resources whose names begin with "WebRoot" are indexed; every other embedded
            // resource stays unreachable from the browser.
            if (!resourceName.StartsWith("WebRoot", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Key is the resource name with forward slashes, e.g. "WebRoot/index.html".
            var normalizedPath = resourceName.Replace('\\', '/');
            map[normalizedPath] = resourceName;
        }

        System.Diagnostics.Trace.WriteLine($"[web-host] indexed {map.Count} embedded resources under WebRoot/");
        return map;
    }

    /// <summary>
    /// Call once per CoreWebView2; each call adds another filter and another handler.
    /// </summary>
    public static void Register(CoreWebView2 core, Uri expectedOrigin)
    {
        // Only document requests to our virtual host are intercepted; anything
        // from another origin is left to the normal WebView2 path.
        var wildcard = $"{expectedOrigin.Scheme}://{expectedOrigin.Host}/*";
        core.AddWebResourceRequestedFilter(
            wildcard,
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.Document
        );

        core.WebResourceRequested += (_, e) =>
        {
            var requestUri = new Uri(e.Request.Uri);
            // The filter wildcard is a pattern, so the exact scheme, host and port are compared
            // again before this handler answers.
            if (requestUri.GetLeftPart(UriPartial.Authority)
                != expectedOrigin.GetLeftPart(UriPartial.Authority))
            {
                return; // belongs to someone else's virtual host - let it flow
            }

            // Any failure is logged and swallowed; the request then gets no response from this
            // handler and takes the default WebView2 path.
            try
            {
                Handle(core, e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[web-host] handler error for {e.Request.Uri}: {ex.Message}");
            }
        };
    }

    private static void Handle(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var requestUri = new Uri(e.Request.Uri);
        var path = requestUri.AbsolutePath;
        if (path == "/" || string.IsNullOrEmpty(path))
        {
            path = "/index.html";
        }

        // Requests for "/" or an empty path are served index.html, so "/" becomes
        // "WebRoot/index.html", the same shape as the keys built in BuildResourceMap.
        var lookupKey = ("WebRoot" + path).Replace('\\', '/');

        Stream? stream = null;
        if (ResourceMap.TryGetValue(lookupKey, out var resourceName))
        {
            stream = Asm.GetManifestResourceStream(resourceName);
        }

        // SPA fallback - any path with no extension and no exact match serves
        // index.html instead, so client-side routes still come back.
        if (stream is null && !Path.HasExtension(path) &&
            ResourceMap.TryGetValue("WebRoot/index.html", out var rootName))
        {
            stream = Asm.GetManifestResourceStream(rootName);
            path = "/index.html";
        }

        if (stream is null)
        {
            e.Response = core.Environment.CreateWebResourceResponse(
                null, 404, "Not Found", "Content-Type: text/plain");
            return;
        }

        var mime = MimeFor(path);
        var headers = $"Content-Type: {mime}";

        // Only HTML responses get the CSP header - byte-for-byte unchanged for CSS/JS/IMG.
        if (mime.StartsWith("text/html", StringComparison.Ordinal))
        {
            headers += "\r\nContent-Security-Policy: " + ContentSecurityPolicy;
        }

        e.Response = core.Environment.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    /// <summary>
    /// Unknown extensions get application/octet-stream, and only the two text/html entries pick up
    /// the CSP header.
    /// </summary>
    private static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".htm"  => "text/html; charset=utf-8",
        ".css"  => "text/css; charset=utf-8",
        ".js"   => "application/javascript; charset=utf-8",
        ".mjs"  => "application/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".map"  => "application/json; charset=utf-8",
        ".svg"  => "image/svg+xml",
        ".png"  => "image/png",
        ".jpg"  => "image/jpeg",
        ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif"  => "image/gif",
        ".ico"  => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2"=> "font/woff2",
        ".ttf"  => "font/ttf",
        ".otf"  => "font/otf",
        ".txt"  => "text/plain; charset=utf-8",
        _       => "application/octet-stream",
    };
}
