// Stand-in for Google's servers (Drive v3 and sign-in), for runs and tests on machines that
// cannot reach Google: the endpoints the Drive and OAuth client libraries call, answered from
// DriveStore. Sign-in is plain: authorize hands out a code for the login_hint user (or
// SignInEmail) at once. It listens on 127.0.0.1 only. It is not Google's code.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PellaFen.Stubs.GoogleStandIn;

public sealed class GoogleStandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, UploadSession> _uploads = new();

    private GoogleStandInServer(WebApplication app, DriveStore store)
    {
        _app = app;
        Store = store;
    }

    public DriveStore Store { get; }

    /// <summary>
    /// The address the server listens on, such as http://127.0.0.1:5123/.
    /// </summary>
    public Uri BaseAddress => new(_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");

    /// <summary>
    /// Builds the server from command-line arguments; --urls must name 127.0.0.1 (port 0 picks a
    /// free one).
    /// </summary>
    public static GoogleStandInServer Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:0";
        if (urls.Split(';').Any(url => !url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)))
        {
            throw new ArgumentException("The stand-in listens on http://127.0.0.1 only.", nameof(args));
        }

        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddRequestDecompression();
        var server = new GoogleStandInServer(builder.Build(), new DriveStore());
        server.Map();
        return server;
    }

    public static async Task<GoogleStandInServer> StartAsync()
    {
        var server = Create([]);
        await server._app.StartAsync().ConfigureAwait(false);
        return server;
    }

    public Task RunAsync() => _app.RunAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync().ConfigureAwait(false);

    private void Map()
    {
        // Handlers that take only the HttpContext are cast to Func so that their IResult is written
        // rather than the handler being taken for a plain RequestDelegate.
        _app.UseRequestDecompression();
        _app.Use(async (context, next) =>
        {
            try
            {
                await next(context).ConfigureAwait(false);
            }
            catch (StandInException exception)
            {
                await WriteErrorAsync(context, exception).ConfigureAwait(false);
            }
        });

        _app.MapGet("/o/oauth2/v2/auth", Authorize);
        _app.MapPost("/token", (Func<HttpContext, Task<IResult>>)TokenAsync);
        _app.MapMethods("/revoke", ["GET", "POST"], (Func<HttpContext, Task<IResult>>)RevokeAsync);
        _app.MapGet("/v1/userinfo", (HttpContext context) =>
        {
            var user = Authenticate(context);
            return Results.Json(new { sub = user.Id, name = user.Name, email = user.Email });
        });

        _app.MapGet("/drive/v3/files/{id}", GetFileAsync);
        _app.MapGet("/drive/v3/files", ListFiles);
        _app.MapPost("/drive/v3/files", (Func<HttpContext, Task<IResult>>)CreateMetadataAsync);
        _app.MapMethods("/drive/v3/files/{id}", ["PATCH"], UpdateMetadataAsync);
        _app.MapDelete("/drive/v3/files/{id}", (HttpContext context, string id) =>
        {
            var user = Authenticate(context);
            Store.Delete(user, Store.Find(user, id) ?? throw StandInException.NotFound(id));
            return Results.NoContent();
        });
        _app.MapPost("/upload/drive/v3/files", (Func<HttpContext, Task<IResult>>)(context => BeginUploadAsync(context, null)));
        _app.MapMethods("/upload/drive/v3/files/{id}", ["PATCH"], (HttpContext context, string id) => BeginUploadAsync(context, id));
        _app.MapPut("/upload/drive/v3/files", (Func<HttpContext, Task<IResult>>)UploadContentAsync);
        _app.MapPut("/upload/drive/v3/files/{id}", (Func<HttpContext, Task<IResult>>)UploadContentAsync);

        _app.MapGet("/drive/v3/changes/startPageToken", (HttpContext context) =>
        {
            Authenticate(context);
            return Results.Json(new { kind = "drive#startPageToken", startPageToken = Store.StartPageToken.ToString() });
        });
        _app.MapGet("/drive/v3/changes", ListChanges);

        _app.MapGet("/drive/v3/files/{id}/permissions", (HttpContext context, string id) =>
        {
            var user = Authenticate(context);
            var file = Store.Find(user, id) ?? throw StandInException.NotFound(id);
            var permissions = Store.Permissions(file)
                .GroupBy(entry => entry.Permission.Id)
                .Select(group => PermissionJson(group.ToArray()))
                .ToArray();
            return Results.Json(new { kind = "drive#permissionList", permissions });
        });
        _app.MapPost("/drive/v3/files/{id}/permissions", async (HttpContext context, string id) =>
        {
            var user = Authenticate(context);
            var file = Store.Find(user, id) ?? throw StandInException.NotFound(id);
            var body = await ReadJsonAsync(context).ConfigureAwait(false);
            var permission = Store.Grant(
                user,
                file,
                (string?)body["type"] ?? "user",
                (string?)body["role"] ?? "reader",
                (string?)body["emailAddress"],
                (string?)body["domain"]);
            return Results.Json(PermissionJson([new EffectivePermission(permission, false, null)]));
        });
        _app.MapMethods("/drive/v3/files/{id}/permissions/{permissionId}", ["PATCH"], async (HttpContext context, string id, string permissionId) =>
        {
            var user = Authenticate(context);
            var file = Store.Find(user, id) ?? throw StandInException.NotFound(id);
            var body = await ReadJsonAsync(context).ConfigureAwait(false);
            var permission = Store.ChangeRole(user, file, permissionId, (string?)body["role"] ?? throw new StandInException(400, "invalid", "role is required."));
            return Results.Json(PermissionJson([new EffectivePermission(permission, false, null)]));
        });
        _app.MapDelete("/drive/v3/files/{id}/permissions/{permissionId}", (HttpContext context, string id, string permissionId) =>
        {
            var user = Authenticate(context);
            Store.Revoke(user, Store.Find(user, id) ?? throw StandInException.NotFound(id), permissionId);
            return Results.NoContent();
        });
    }

    private IResult Authorize(HttpContext context)
    {
        var query = context.Request.Query;
        var redirectUri = (string?)query["redirect_uri"];
        // Only client_id and redirect_uri are checked here, so response_type is never looked at
        // and any redirect URI is accepted, whereas Google rejects a request without response_type
        // or with a redirect URI that is not registered for the client.
        if (string.IsNullOrWhiteSpace(query["client_id"]) || string.IsNullOrWhiteSpace(redirectUri))
        {
            throw new StandInException(400, "invalid_request", "client_id and redirect_uri are required.");
        }

        var code = Store.IssueCode(redirectUri, query["login_hint"], query["code_challenge"]);
        return Results.Redirect($"{redirectUri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(query["state"].ToString())}&scope={Uri.EscapeDataString(query["scope"].ToString())}");
    }

    private async Task<IResult> TokenAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
        // Any non-empty client_id and client_secret pass, whereas Google checks both against the
        // registered OAuth client.
        if (string.IsNullOrWhiteSpace(form["client_id"]) || string.IsNullOrWhiteSpace(form["client_secret"]))
        {
            throw new StandInException(401, "invalid_client", "The OAuth client was not found.");
        }

        switch ((string?)form["grant_type"])
        {
            case "authorization_code":
                var grant = Store.RedeemCode(form["code"].ToString(), form["redirect_uri"], form["code_verifier"]);
                // The scope is always this fixed list and no id_token is sent, whereas Google
                // answers with the scopes actually granted and adds an id_token when openid was
                // asked for.
                return Results.Json(new
                {
                    access_token = grant.AccessToken,
                    refresh_token = grant.RefreshToken,
                    expires_in = 3599,
                    token_type = "Bearer",
                    scope = "openid email profile https://www.googleapis.com/auth/drive"
                });
            case "refresh_token":
                return Results.Json(new { access_token = Store.Refresh(form["refresh_token"].ToString()), expires_in = 3599, token_type = "Bearer" });
            default:
                throw new StandInException(400, "unsupported_grant_type", "Unsupported grant type.");
        }
    }

    private async Task<IResult> RevokeAsync(HttpContext context)
    {
        string? token = context.Request.Query["token"];
        if (string.IsNullOrWhiteSpace(token) && context.Request.HasFormContentType)
        {
            token = (await context.Request.ReadFormAsync().ConfigureAwait(false))["token"];
        }

        Store.RevokeToken(token ?? string.Empty);
        return Results.Ok();
    }

    private async Task GetFileAsync(HttpContext context, string id)
    {
        var user = Authenticate(context);
        var file = Store.Find(user, id) ?? throw StandInException.NotFound(id);
        // The fields query parameter is ignored and the full metadata from FileJson is always
        // written, whereas Drive v3 returns only a few default fields unless fields names more.
        if (context.Request.Query["alt"] != "media")
        {
            await context.Response.WriteAsJsonAsync(FileJson(user, file)).ConfigureAwait(false);
            return;
        }

        var content = file.Content;
        var range = context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
        if (range is null)
        {
            context.Response.ContentLength = content.Length;
            await context.Response.Body.WriteAsync(content).ConfigureAwait(false);
            return;
        }

        var start = range.From ?? Math.Max(content.Length - (range.To ?? 0), 0);
        var end = Math.Min(range.From is null ? content.Length - 1 : range.To ?? content.Length - 1, content.Length - 1);
        if (start >= content.Length || start > end)
        {
            throw new StandInException(416, "requestedRangeNotSatisfiable", "Request range not satisfiable.");
        }

        context.Response.StatusCode = StatusCodes.Status206PartialContent;
        context.Response.Headers.ContentRange = $"bytes {start}-{end}/{content.Length}";
        context.Response.ContentLength = end - start + 1;
        await context.Response.Body.WriteAsync(content.AsMemory((int)start, (int)(end - start + 1))).ConfigureAwait(false);
    }

    /// <summary>
    /// Understands the queries the client sends: "'id' in parents" and "trashed = true|false",
    /// joined with "and".
    /// </summary>
    private IResult ListFiles(HttpContext context)
    {
        var user = Authenticate(context);
        var query = context.Request.Query["q"].ToString();
        var parent = System.Text.RegularExpressions.Regex.Match(query, @"'((?:[^'\\]|\\.)+)'\s+in\s+parents");
        var trashed = System.Text.RegularExpressions.Regex.Match(query, @"trashed\s*=\s*(true|false)");
        // With no "in parents" clause the list is empty, and other search terms such as name or
        // mimeType are ignored, whereas Drive lists every file the user can see and applies those
        // terms.
        IEnumerable<DriveFile> files = parent.Success
            ? Store.Children(user, parent.Groups[1].Value.Replace("\\'", "'").Replace("\\\\", "\\"))
            : [];
        if (trashed.Success)
        {
            files = files.Where(file => file.Trashed == (trashed.Groups[1].Value == "true"));
        }

        var offset = int.TryParse(context.Request.Query["pageToken"], out var token) ? token : 0;
        var size = int.TryParse(context.Request.Query["pageSize"], out var pageSize) ? Math.Clamp(pageSize, 1, 1000) : 100;
        var all = files.ToArray();
        var page = all.Skip(offset).Take(size).Select(file => FileJson(user, file)).ToArray();
        return Results.Json(new { kind = "drive#fileList", nextPageToken = offset + size < all.Length ? (offset + size).ToString() : null, files = page }, JsonOptions);
    }

    private async Task<IResult> CreateMetadataAsync(HttpContext context)
    {
        var user = Authenticate(context);
        var body = await ReadJsonAsync(context).ConfigureAwait(false);
        var file = Store.Create(user, (string?)body["name"] ?? "Untitled", (string?)body["mimeType"], (string?)body["parents"]?[0], []);
        return Results.Json(FileJson(user, file), JsonOptions);
    }

    private async Task<IResult> UpdateMetadataAsync(HttpContext context, string id)
    {
        var user = Authenticate(context);
        var file = Store.Find(user, id) ?? throw StandInException.NotFound(id);
        var body = await ReadJsonAsync(context).ConfigureAwait(false);
        Store.Update(
            user,
            file,
            (string?)body["name"],
            (bool?)body["trashed"],
            (bool?)body["inheritedPermissionsDisabled"],
            context.Request.Query["addParents"],
            context.Request.Query["removeParents"]);
        return Results.Json(FileJson(user, file), JsonOptions);
    }

    /// <summary>
    /// Opens a resumable upload session: for a new file when id is null, else for new content of
    /// the file id. The session address comes back in Location.
    /// </summary>
    private async Task<IResult> BeginUploadAsync(HttpContext context, string? id)
    {
        var user = Authenticate(context);
        // Only resumable uploads are served here, whereas Drive v3 also accepts uploadType=media
        // and uploadType=multipart.
        if (context.Request.Query["uploadType"] != "resumable")
        {
            throw new StandInException(400, "badRequest", "Only resumable uploads are supported.");
        }

        var metadata = await ReadJsonAsync(context).ConfigureAwait(false);
        Store.RequireWritable(user, id ?? (string?)metadata["parents"]?[0] ?? "root");
        var sessionId = Guid.NewGuid().ToString("N");
        _uploads[sessionId] = new UploadSession(user, id, metadata, new MemoryStream());
        return Location(context, sessionId, id);
    }

    private async Task<IResult> UploadContentAsync(HttpContext context)
    {
        var sessionId = context.Request.Query["upload_id"].ToString();
        if (!_uploads.TryGetValue(sessionId, out var session))
        {
            throw new StandInException(404, "notFound", "Upload session not found.");
        }

        // Content-Range is "bytes first-last/total" for a chunk or "bytes */total" for a status
        // query; a chunk must continue where the stored data ends.
        var contentRange = context.Request.Headers.ContentRange.ToString();
        var match = System.Text.RegularExpressions.Regex.Match(contentRange, @"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)");
        if (match.Success && match.Groups[1].Success && long.Parse(match.Groups[1].Value) != session.Data.Length)
        {
            throw new StandInException(400, "badContentRange", "The chunk does not continue the upload.");
        }

        await context.Request.Body.CopyToAsync(session.Data).ConfigureAwait(false);
        var total = match.Success && match.Groups[3].Value != "*" ? long.Parse(match.Groups[3].Value) : session.Data.Length;
        if (session.Data.Length < total)
        {
            // When a status query arrives before any bytes are stored, this header reads
            // bytes=0--1, whereas Drive leaves the Range header out until it has received data.
            context.Response.Headers["Range"] = $"bytes=0-{session.Data.Length - 1}";
            return Results.StatusCode(308);
        }

        _uploads.TryRemove(sessionId, out _);
        DriveFile file;
        if (session.FileId is null)
        {
            file = Store.Create(session.User, (string?)session.Metadata["name"] ?? "Untitled", (string?)session.Metadata["mimeType"], (string?)session.Metadata["parents"]?[0], session.Data.ToArray());
        }
        else
        {
            file = Store.Find(session.User, session.FileId) ?? throw StandInException.NotFound(session.FileId);
            Store.WriteContent(session.User, file, session.Data.ToArray());
            if ((string?)session.Metadata["name"] is { } name)
            {
                Store.Update(session.User, file, name, null, null, null, null);
            }
        }

        return Results.Json(FileJson(session.User, file), JsonOptions);
    }

    private IResult ListChanges(HttpContext context)
    {
        var user = Authenticate(context);
        if (!long.TryParse(context.Request.Query["pageToken"], out var token))
        {
            throw new StandInException(400, "invalid", "pageToken is required.");
        }

        var size = int.TryParse(context.Request.Query["pageSize"], out var pageSize) ? Math.Clamp(pageSize, 1, 1000) : 100;
        var (changes, next, newStart) = Store.Changes(user, token, size);
        return Results.Json(new
        {
            kind = "drive#changeList",
            nextPageToken = next?.ToString(),
            newStartPageToken = next is null ? newStart.ToString() : null,
            changes = changes.Select(change => new
            {
                kind = "drive#change",
                changeType = "file",
                fileId = change.FileId,
                removed = change.File is null,
                time = Time(change.Time),
                file = change.File is null ? null : FileJson(user, change.File)
            })
        }, JsonOptions);
    }

    private JsonObject FileJson(DriveUser user, DriveFile file)
    {
        var owner = Store.HasRole(user, file, "owner");
        var json = new JsonObject
        {
            ["kind"] = "drive#file",
            ["id"] = file.Id,
            ["name"] = file.Name,
            ["mimeType"] = file.MimeType,
            ["parents"] = new JsonArray(file.Parents.Select(parent => (JsonNode)parent).ToArray()),
            ["version"] = file.Version.ToString(),
            ["createdTime"] = Time(file.CreatedTime),
            ["modifiedTime"] = Time(file.ModifiedTime),
            ["trashed"] = file.Trashed,
            ["inheritedPermissionsDisabled"] = file.InheritedPermissionsDisabled,
            ["capabilities"] = new JsonObject
            {
                ["canDisableInheritedPermissions"] = file.IsFolder && owner && !file.InheritedPermissionsDisabled,
                ["canEnableInheritedPermissions"] = file.IsFolder && owner && file.InheritedPermissionsDisabled,
                ["canListChildren"] = file.IsFolder
            }
        };
        if (!file.IsFolder)
        {
            json["size"] = file.Content.Length.ToString();
            json["md5Checksum"] = file.Md5;
            json["headRevisionId"] = "rev-" + file.Version;
        }

        return json;
    }

    private static JsonObject PermissionJson(IReadOnlyList<EffectivePermission> entries)
    {
        var permission = entries[0].Permission;
        var role = entries.Select(entry => entry.Permission.Role).MaxBy(value => value == "owner" ? 3 : value == "writer" ? 2 : 1);
        var json = new JsonObject
        {
            ["kind"] = "drive#permission",
            ["id"] = permission.Id,
            ["type"] = permission.Type,
            ["role"] = role,
            ["permissionDetails"] = new JsonArray(entries.Select(entry => (JsonNode)new JsonObject
            {
                ["permissionType"] = "file",
                ["role"] = entry.Permission.Role,
                ["inherited"] = entry.Inherited,
                ["inheritedFrom"] = entry.InheritedFrom
            }).ToArray())
        };
        if (permission.EmailAddress is not null)
        {
            json["emailAddress"] = permission.EmailAddress;
        }

        if (permission.Domain is not null)
        {
            json["domain"] = permission.Domain;
        }

        return json;
    }

    private DriveUser Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && Store.UserForAccessToken(header[7..]) is { } user
            ? user
            : throw new StandInException(401, "authError", "Invalid Credentials");
    }

    private static IResult Location(HttpContext context, string sessionId, string? id)
    {
        var request = context.Request;
        context.Response.Headers.Location = $"{request.Scheme}://{request.Host}/upload/drive/v3/files{(id is null ? string.Empty : "/" + id)}?uploadType=resumable&upload_id={sessionId}";
        return Results.Ok();
    }

    private static async Task<JsonNode> ReadJsonAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync().ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) ?? new JsonObject();
    }

    /// <summary>
    /// Sign-in endpoints answer in the OAuth error shape, the APIs in Google's JSON error shape.
    /// </summary>
    private static async Task WriteErrorAsync(HttpContext context, StandInException exception)
    {
        context.Response.StatusCode = exception.Status;
        if (context.Request.Path.StartsWithSegments("/token") || context.Request.Path.StartsWithSegments("/revoke"))
        {
            await context.Response.WriteAsJsonAsync(new { error = exception.Reason, error_description = exception.Message }).ConfigureAwait(false);
            return;
        }

        await context.Response.WriteAsJsonAsync(new
        {
            error = new
            {
                code = exception.Status,
                message = exception.Message,
                errors = new[] { new { message = exception.Message, domain = "global", reason = exception.Reason } }
            }
        }).ConfigureAwait(false);
    }

    private static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record UploadSession(DriveUser User, string? FileId, JsonNode Metadata, MemoryStream Data);
}
