/*
 * Sends GET and POST requests to a JSON API under one base URL and returns the parsed root
 * element. Both verbs use one static HttpClient built by ApiMetrics, so every call is timed and
 * counted. Both pass through SendAndParseAsync, which logs each request and response through Trace
 * and the optional Log hook. Error responses that carry a JSON error field come back as ordinary
 * results; other failures throw.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services
{
    public sealed class ApiClient
    {
        private static readonly HttpClient Http = ApiMetrics.Client(TimeSpan.FromSeconds(15));

        private readonly string _baseUrl;

        public static Action<string>? Log;

        private static void Emit(string line)
        {
            Trace.WriteLine(line);
            Log?.Invoke(line);
        }

        public ApiClient(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public async Task<JsonElement> GetJsonAsync(string path, string? accessToken = null, CancellationToken ct = default)
        {
            if (!path.StartsWith('/')) path = "/" + path;
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
            if (!string.IsNullOrEmpty(accessToken))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            return await SendAndParseAsync(req, path, ct);
        }

        public async Task<JsonElement> PostJsonAsync(string path, string accessToken, string? jsonBody = null, CancellationToken ct = default)
        {
            if (!path.StartsWith('/')) path = "/" + path;
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
            {
                Content = new StringContent(jsonBody ?? "{}", Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            return await SendAndParseAsync(req, path, ct);
        }

        private static async Task<JsonElement> SendAndParseAsync(HttpRequestMessage req, string path, CancellationToken ct)
        {
            // The log shows only the token's length, counted after the "Bearer " prefix is
            // removed.
            var auth = req.Headers.TryGetValues("Authorization", out var values) ? values.FirstOrDefault() : null;
            string authDesc;
            if (string.IsNullOrEmpty(auth))
            {
                authDesc = "no-auth";
            }
            else
            {
                var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : auth;
                authDesc = $"bearer len={token.Length}";
            }
            Emit($"[api] → {req.Method} {req.RequestUri} ({authDesc})");

            // A timeout or cancellation throws here, so no response line is logged for that call.
            using var resp = await Http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            Emit(resp.IsSuccessStatusCode
                ? $"[api] ← {(int)resp.StatusCode} {req.RequestUri} ({body.Length}b)"
                : $"[api] ← {(int)resp.StatusCode} {req.RequestUri} - {(body.Length > 120 ? body.Substring(0, 120) + "…" : body)}");

            // A non-success response whose body is a JSON object with a non-blank string error
            // property is returned as if it succeeded, so callers must look for error. Any other
            // failure throws with the status code and the first 80 characters of the body.
            if (!resp.IsSuccessStatusCode)
            {
                if (TryParseErrorBody(body, out var error)) return error;
                var snippet = body.Length > 80 ? body.Substring(0, 80) + "…" : body;
                throw new InvalidOperationException($"api {path}: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} - {snippet}");
            }

            using var doc = JsonDocument.Parse(body);
            // Clone copies the root out of the document, so it stays valid after the using block
            // disposes the document.
            return doc.RootElement.Clone();
        }

        private static bool TryParseErrorBody(string raw, out JsonElement body)
        {
            body = default;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("error", out var error)
                    || error.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(error.GetString()))
                    return false;
                body = doc.RootElement.Clone();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
