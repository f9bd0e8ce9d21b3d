/*
 * Wraps one HttpClient bound to the app's server and offers JSON, byte-download and byte-upload
 * calls on relative paths. Every request goes through Send, which turns a non-success status into
 * an ApiException carrying the status code. The session lives only in the cookie container given
 * to the handler, so the cookie from a login response goes out with later calls. The session
 * members read, restore or expire that cookie in the same container.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FiniteSuite.Core;

/// <summary>JSON over HTTP to the app's server. The session is the server's "session" cookie.</summary>
public sealed class ApiClient
{
    private readonly CookieContainer _cookies = new();
    private readonly Uri _server;
    private readonly HttpClient _http;

    public ApiClient(AppDescriptor app)
    {
        _server = new Uri(app.ServerUrl);
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = _server };
    }

    /// <summary>
    /// Null until a login response or RestoreSession has put a cookie named session into the
    /// container for this server.
    /// </summary>
    public string? SessionToken => _cookies.GetCookies(_server)["session"]?.Value;

    public void RestoreSession(string token) => _cookies.Add(_server, new Cookie("session", token));

    public void ClearSession()
    {
        foreach (Cookie c in _cookies.GetCookies(_server)) c.Expired = true;
    }

    public async Task<JsonElement> GetJsonAsync(string path) =>
        await (await Send(_http.GetAsync(path))).Content.ReadFromJsonAsync<JsonElement>();

    // Plain serializer defaults: the names go out as written (username, parent_id).
    public async Task<JsonElement> PostJsonAsync(string path, object body) =>
        await (await Send(_http.PostAsJsonAsync(path, body, JsonSerializerOptions.Default))).Content.ReadFromJsonAsync<JsonElement>();

    public async Task<byte[]> GetBytesAsync(string path) =>
        await (await Send(_http.GetAsync(path))).Content.ReadAsByteArrayAsync();

    public async Task PutBytesAsync(string path, byte[] bytes, string contentType)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new(contentType);
        await Send(_http.PutAsync(path, content));
    }

    private static async Task<HttpResponseMessage> Send(Task<HttpResponseMessage> request)
    {
        var response = await request;
        // A 401 gives an exception with IsAuth set; a 404 or any other refusal gives it false.
        if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode);
        return response;
    }
}
