// Stand-in of the FiniteDrive server: the calls the app makes, with one account from appsettings.json
// (each key can be overridden on the command line, e.g. --Password=x) and everything kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

namespace FiniteDriveServer;

public static class DriveServer
{
    private sealed record Folder(string Id, string Name, string? ParentId, DateTime Updated);
    private sealed record StoredFile(string Id, string Name, string? FolderId, string MimeType, byte[] Bytes, DateTime Updated);
    private sealed record Login(string? username, string? password);
    private sealed record NewFolder(string? name, string? parent_id);
    private sealed record Search(string? q);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // The server reads the names exactly as the API spells them.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNameCaseInsensitive = false);
        var app = builder.Build();
        var cfg = app.Configuration;
        var sessions = new ConcurrentDictionary<string, bool>();
        var folders = new ConcurrentDictionary<string, Folder>();
        var files = new ConcurrentDictionary<string, StoredFile>();
        var types = new FileExtensionContentTypeProvider();
        string NewId() => Guid.NewGuid().ToString("N");
        bool Unknown(string? folderId) => folderId is not null && !folders.ContainsKey(folderId);

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            var open = path.StartsWithSegments("/api/auth/login") || path.StartsWithSegments("/api/updates");
            if (path.StartsWithSegments("/api") && !open
                && !(ctx.Request.Cookies.TryGetValue("session", out var token) && sessions.ContainsKey(token)))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            await next();
        });

        app.MapPost("/api/auth/login", (Login body, HttpContext ctx) =>
        {
            if (body.username != cfg["Email"] || body.password != cfg["Password"]) return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            sessions[token] = true;
            ctx.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true });
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/me", () => new
        {
            user = new { name = cfg["Name"], email = cfg["Email"], organization_name = cfg["Organization"] },
            usage = new { used = files.Values.Sum(f => (long)f.Bytes.Length), quota = cfg.GetValue<long>("Quota") },
        });

        app.MapGet("/api/drive", (string? folder_id) => Unknown(folder_id) ? Results.NotFound() : Results.Ok(new
        {
            folders = folders.Values.Where(f => f.ParentId == folder_id).OrderBy(f => f.Name).Select(f => new
            {
                id = f.Id, name = f.Name, share_count = 0, updated_at = f.Updated,
                item_count = folders.Values.Count(c => c.ParentId == f.Id) + files.Values.Count(c => c.FolderId == f.Id),
            }),
            files = files.Values.Where(f => f.FolderId == folder_id).OrderBy(f => f.Name).Select(f => new
            {
                id = f.Id, name = f.Name, size = f.Bytes.Length, mime_type = f.MimeType, share_count = 0, updated_at = f.Updated,
            }),
        }));

        app.MapGet("/api/files/{id}/download", (string id) =>
            files.TryGetValue(id, out var f) ? Results.File(f.Bytes, f.MimeType, f.Name) : Results.NotFound());

        app.MapPut("/api/files/upload", async (string? name, string? folder_id, HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest();
            if (Unknown(folder_id)) return Results.NotFound();
            using var body = new MemoryStream();
            await req.Body.CopyToAsync(body);
            var mime = types.TryGetContentType(name, out var m) ? m : "application/octet-stream";
            var file = new StoredFile(NewId(), name, folder_id, mime, body.ToArray(), DateTime.UtcNow);
            files[file.Id] = file;
            return Results.Ok(new { id = file.Id });
        });

        app.MapPost("/api/folders", (NewFolder body) =>
        {
            if (string.IsNullOrWhiteSpace(body.name)) return Results.BadRequest();
            if (Unknown(body.parent_id)) return Results.NotFound();
            var folder = new Folder(NewId(), body.name.Trim(), body.parent_id, DateTime.UtcNow);
            folders[folder.Id] = folder;
            return Results.Ok(new { id = folder.Id });
        });

        app.MapPost("/api/search", (Search body) =>
        {
            if (string.IsNullOrWhiteSpace(body.q)) return Results.BadRequest();
            var q = body.q;
            var results = files.Values
                .Select(f => (f, text: f.MimeType.StartsWith("text/") ? Encoding.UTF8.GetString(f.Bytes) : ""))
                .Select(x => (x.f, x.text, at: x.text.IndexOf(q, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x.at >= 0 || x.f.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(x => new
                {
                    id = x.f.Id, name = x.f.Name, size = x.f.Bytes.Length, mime_type = x.f.MimeType,
                    // Up to 40 characters either side of the first match in the text.
                    snippet = x.at < 0 ? null : x.text[Math.Max(0, x.at - 40)..Math.Min(x.text.Length, x.at + q.Length + 40)],
                });
            return Results.Ok(new { results });
        });

        app.MapGet("/api/updates/{appId}", (string appId) => new { version = cfg["LatestVersion"] });

        return app;
    }
}
