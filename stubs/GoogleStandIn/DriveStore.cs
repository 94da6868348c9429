// Stand-in for Google's servers (Drive v3 and sign-in), for runs and tests on machines that
// cannot reach Google. This file holds the state: users, files and folders, permissions,
// the changes log and the sign-in grants. It is not Google's code.
using System.Security.Cryptography;
using System.Text;

namespace PellaFen.Stubs.GoogleStandIn;

public sealed record DriveUser(string Id, string Email, string Name, string RootId);

public sealed record DrivePermission(string Id, string Type, string Role, string? EmailAddress, string? Domain);

public sealed class DriveFile
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string MimeType { get; init; }
    public List<string> Parents { get; set; } = [];
    public byte[] Content { get; set; } = [];
    public long Version { get; set; } = 1;
    public DateTimeOffset CreatedTime { get; init; }
    public DateTimeOffset ModifiedTime { get; set; }
    public bool Trashed { get; set; }
    public bool InheritedPermissionsDisabled { get; set; }
    public List<DrivePermission> Permissions { get; } = [];
    public bool IsFolder => MimeType == DriveStore.FolderMimeType;
    public string Md5 => Convert.ToHexStringLower(MD5.HashData(Content));
}

/// <summary>
/// One permission as a user sees it on a file: where it stands and whether it came from an
/// ancestor.
/// </summary>
public sealed record EffectivePermission(DrivePermission Permission, bool Inherited, string? InheritedFrom);

public sealed class DriveStore
{
    public const string FolderMimeType = "application/vnd.google-apps.folder";
    private static readonly string[] RoleRank = ["reader", "commenter", "writer", "fileOrganizer", "organizer", "owner"];

    private readonly Dictionary<string, DriveUser> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DriveFile> _files = new(StringComparer.Ordinal);
    private readonly List<(string FileId, DateTimeOffset Time)> _changes = [];
    private readonly Dictionary<string, (DriveUser User, string? Challenge, string RedirectUri)> _codes = new();
    private readonly Dictionary<string, (DriveUser User, DateTimeOffset Expires)> _accessTokens = new();
    private readonly Dictionary<string, DriveUser> _refreshTokens = new();

    public object Gate { get; } = new();

    /// <summary>
    /// Who signs in when the authorization request names nobody with login_hint.
    /// </summary>
    public string SignInEmail { get; set; } = "owner@example.com";

    public DriveUser User(string email)
    {
        lock (Gate)
        {
            if (_users.TryGetValue(email, out var user))
            {
                return user;
            }

            var id = NewId(8);
            user = new DriveUser(id, email, email.Split('@')[0], "root-" + id);
            _users[email] = user;
            var root = new DriveFile { Id = user.RootId, Name = "My Drive", MimeType = FolderMimeType, CreatedTime = Now(), ModifiedTime = Now() };
            root.Permissions.Add(UserPermission(user, "owner"));
            _files[root.Id] = root;
            return user;
        }
    }

    public DriveFile? Find(DriveUser user, string id)
    {
        lock (Gate)
        {
            var file = _files.GetValueOrDefault(id == "root" ? user.RootId : id);
            return file is not null && RoleOf(user, file) is not null ? file : null;
        }
    }

    public DriveFile? FindAny(string id)
    {
        lock (Gate)
        {
            return _files.GetValueOrDefault(id);
        }
    }

    public IReadOnlyList<DriveFile> Children(DriveUser user, string parentId)
    {
        lock (Gate)
        {
            var parent = parentId == "root" ? user.RootId : parentId;
            return _files.Values
                .Where(file => file.Parents.Contains(parent) && RoleOf(user, file) is not null)
                .OrderBy(file => file.Name, StringComparer.Ordinal)
                .ThenBy(file => file.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public DriveFile Create(DriveUser user, string name, string? mimeType, string? parentId, byte[] content)
    {
        lock (Gate)
        {
            var parent = RequireWritable(user, parentId ?? "root");
            var now = Now();
            var file = new DriveFile
            {
                Id = NewId(16),
                Name = name,
                MimeType = mimeType ?? "application/octet-stream",
                Parents = [parent.Id],
                Content = content,
                CreatedTime = now,
                ModifiedTime = now
            };
            file.Permissions.Add(UserPermission(user, "owner"));
            _files[file.Id] = file;
            Touch(file.Id);
            return file;
        }
    }

    public void WriteContent(DriveUser user, DriveFile file, byte[] content)
    {
        lock (Gate)
        {
            Require(user, file, "writer");
            file.Content = content;
            Changed(file);
        }
    }

    public void Update(DriveUser user, DriveFile file, string? name, bool? trashed, bool? inheritedPermissionsDisabled, string? addParents, string? removeParents)
    {
        lock (Gate)
        {
            Require(user, file, inheritedPermissionsDisabled is null ? "writer" : "owner");
            if (name is not null)
            {
                file.Name = name;
            }

            if (trashed is not null)
            {
                file.Trashed = trashed.Value;
            }

            if (inheritedPermissionsDisabled is not null)
            {
                file.InheritedPermissionsDisabled = inheritedPermissionsDisabled.Value;
            }

            foreach (var id in Split(removeParents))
            {
                file.Parents.Remove(id == "root" ? user.RootId : id);
            }

            foreach (var id in Split(addParents))
            {
                file.Parents.Add(RequireWritable(user, id).Id);
            }

            Changed(file);
            TouchSubtree(file);
        }
    }

    public void Delete(DriveUser user, DriveFile file)
    {
        lock (Gate)
        {
            Require(user, file, "owner");
            foreach (var item in Subtree(file).ToArray())
            {
                _files.Remove(item.Id);
                Touch(item.Id);
            }
        }
    }

    public IReadOnlyList<EffectivePermission> Permissions(DriveFile file)
    {
        lock (Gate)
        {
            var result = file.Permissions.Select(permission => new EffectivePermission(permission, false, null)).ToList();
            var current = file;
            while (!current.InheritedPermissionsDisabled && current.Parents.Count > 0 && _files.GetValueOrDefault(current.Parents[0]) is { } parent)
            {
                result.AddRange(parent.Permissions.Select(permission => new EffectivePermission(permission, true, parent.Id)));
                current = parent;
            }

            return result;
        }
    }

    /// <summary>
    /// The highest role the user holds on the file through any permission that reaches it, or
    /// null when none does.
    /// </summary>
    public string? RoleOf(DriveUser user, DriveFile file)
    {
        lock (Gate)
        {
            var domain = user.Email.Split('@')[^1];
            // A group permission counts here only for a user whose email equals the group address;
            // its members get no access through it, unlike Drive, where a group grant reaches each
            // member.
            return Permissions(file)
                .Select(entry => entry.Permission)
                .Where(permission => permission.Type switch
                {
                    "user" or "group" => string.Equals(permission.EmailAddress, user.Email, StringComparison.OrdinalIgnoreCase),
                    "domain" => string.Equals(permission.Domain, domain, StringComparison.OrdinalIgnoreCase),
                    "anyone" => true,
                    _ => false
                })
                .Select(permission => permission.Role)
                .MaxBy(role => Array.IndexOf(RoleRank, role));
        }
    }

    public bool HasRole(DriveUser user, DriveFile file, string role) =>
        Array.IndexOf(RoleRank, RoleOf(user, file)) >= Array.IndexOf(RoleRank, role);

    public DrivePermission Grant(DriveUser user, DriveFile file, string type, string role, string? email, string? domain)
    {
        lock (Gate)
        {
            Require(user, file, "writer");
            var permission = type switch
            {
                "user" or "group" => UserPermission(User(email ?? throw new StandInException(400, "invalid", "emailAddress is required.")), role) with { Type = type },
                "domain" => new DrivePermission("domain-" + domain, "domain", role, null, domain),
                "anyone" => new DrivePermission("anyoneWithLink", "anyone", role, null, null),
                _ => throw new StandInException(400, "invalid", "Unsupported permission type.")
            };
            file.Permissions.RemoveAll(existing => existing.Id == permission.Id);
            file.Permissions.Add(permission);
            TouchSubtree(file);
            return permission;
        }
    }

    public DrivePermission ChangeRole(DriveUser user, DriveFile file, string permissionId, string role)
    {
        lock (Gate)
        {
            Require(user, file, "writer");
            var index = file.Permissions.FindIndex(permission => permission.Id == permissionId);
            if (index < 0)
            {
                throw new StandInException(404, "notFound", $"Permission not found: {permissionId}.");
            }

            if (file.Permissions[index].Role == "owner")
            {
                throw new StandInException(403, "insufficientFilePermissions", "The owner's role cannot be changed.");
            }

            file.Permissions[index] = file.Permissions[index] with { Role = role };
            TouchSubtree(file);
            return file.Permissions[index];
        }
    }

    public void Revoke(DriveUser user, DriveFile file, string permissionId)
    {
        lock (Gate)
        {
            Require(user, file, "writer");
            if (file.Permissions.RemoveAll(permission => permission.Id == permissionId) == 0)
            {
                throw new StandInException(404, "notFound", $"Permission not found: {permissionId}.");
            }

            TouchSubtree(file);
        }
    }

    public long StartPageToken
    {
        get
        {
            lock (Gate)
            {
                return _changes.Count + 1;
            }
        }
    }

    /// <summary>
    /// The changes after token, as the user sees them now: a file that is gone or out of the
    /// user's reach is reported removed.
    /// </summary>
    public (IReadOnlyList<(string FileId, DateTimeOffset Time, DriveFile? File)> Changes, long? NextPageToken, long NewStartPageToken) Changes(DriveUser user, long token, int pageSize)
    {
        lock (Gate)
        {
            var start = (int)Math.Max(token - 1, 0);
            var page = _changes.Skip(start).Take(pageSize)
                .Select(change => (change.FileId, change.Time, File: Find(user, change.FileId)))
                .Where(change => change.FileId != user.RootId)
                .ToArray();
            var end = start + Math.Min(pageSize, Math.Max(_changes.Count - start, 0));
            return (page, end < _changes.Count ? end + 1 : null, _changes.Count + 1);
        }
    }

    public string IssueCode(string redirectUri, string? loginHint, string? challenge)
    {
        lock (Gate)
        {
            var code = NewId(24);
            _codes[code] = (User(string.IsNullOrWhiteSpace(loginHint) ? SignInEmail : loginHint), challenge, redirectUri);
            return code;
        }
    }

    public (string AccessToken, string RefreshToken, DriveUser User) RedeemCode(string code, string? redirectUri, string? verifier)
    {
        lock (Gate)
        {
            if (!_codes.Remove(code, out var grant) || grant.RedirectUri != redirectUri)
            {
                throw new StandInException(400, "invalid_grant", "Unknown authorization code.");
            }

            // Only the S256 form of the challenge is checked, and code_challenge_method is
            // ignored. A challenge sent with method plain therefore always fails here, while
            // Google's sign-in accepts plain as well as S256.
            if (grant.Challenge is not null &&
                (verifier is null || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge))
            {
                throw new StandInException(400, "invalid_grant", "PKCE verification failed.");
            }

            var refresh = NewId(32);
            _refreshTokens[refresh] = grant.User;
            return (IssueAccessToken(grant.User), refresh, grant.User);
        }
    }

    public string Refresh(string refreshToken)
    {
        lock (Gate)
        {
            return _refreshTokens.TryGetValue(refreshToken, out var user)
                ? IssueAccessToken(user)
                : throw new StandInException(400, "invalid_grant", "Token has been expired or revoked.");
        }
    }

    /// <summary>
    /// Revoking either token of a grant ends the user's refresh and access tokens.
    /// </summary>
    public void RevokeToken(string token)
    {
        lock (Gate)
        {
            var user = _refreshTokens.GetValueOrDefault(token) ?? _accessTokens.GetValueOrDefault(token).User
                ?? throw new StandInException(400, "invalid_token", "Token is not valid.");
            foreach (var key in _refreshTokens.Where(entry => entry.Value == user).Select(entry => entry.Key).ToArray())
            {
                _refreshTokens.Remove(key);
            }

            foreach (var key in _accessTokens.Where(entry => entry.Value.User == user).Select(entry => entry.Key).ToArray())
            {
                _accessTokens.Remove(key);
            }
        }
    }

    public bool HasActiveGrant(string email)
    {
        lock (Gate)
        {
            return _refreshTokens.Values.Any(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase));
        }
    }

    public DriveUser? UserForAccessToken(string token)
    {
        lock (Gate)
        {
            return _accessTokens.TryGetValue(token, out var grant) && grant.Expires > Now() ? grant.User : null;
        }
    }

    public DriveFile RequireWritable(DriveUser user, string id)
    {
        var file = Find(user, id) ?? throw StandInException.NotFound(id);
        Require(user, file, "writer");
        return file;
    }

    private void Require(DriveUser user, DriveFile file, string role)
    {
        if (!HasRole(user, file, role))
        {
            throw new StandInException(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
        }
    }

    private string IssueAccessToken(DriveUser user)
    {
        var token = "at-" + NewId(32);
        _accessTokens[token] = (user, Now().AddHours(1));
        return token;
    }

    private void Changed(DriveFile file)
    {
        file.Version++;
        file.ModifiedTime = Now();
        Touch(file.Id);
    }

    private void TouchSubtree(DriveFile file)
    {
        foreach (var item in Subtree(file))
        {
            Touch(item.Id);
        }
    }

    private IEnumerable<DriveFile> Subtree(DriveFile file)
    {
        var pending = new Queue<DriveFile>([file]);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (pending.TryDequeue(out var current))
        {
            if (!seen.Add(current.Id))
            {
                continue;
            }

            yield return current;
            foreach (var child in _files.Values.Where(candidate => candidate.Parents.Contains(current.Id)).ToArray())
            {
                pending.Enqueue(child);
            }
        }
    }

    private void Touch(string fileId) => _changes.Add((fileId, Now()));

    private static DrivePermission UserPermission(DriveUser user, string role) => new(user.Id, "user", role, user.Email, null);

    private static IEnumerable<string> Split(string? ids) =>
        (ids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static DateTimeOffset Now() => DateTimeOffset.UtcNow;

    private static string NewId(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// An error answered in Google's JSON error shape.
/// </summary>
public sealed class StandInException(int status, string reason, string message) : Exception(message)
{
    public int Status { get; } = status;

    public string Reason { get; } = reason;

    public static StandInException NotFound(string id) => new(404, "notFound", $"File not found: {id}.");
}
