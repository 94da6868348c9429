/*
 * Exercises the Google Drive integration end to end against a GoogleStandInServer, whose address
 * ProgramHost writes into the OAuth and Drive endpoint settings so the program's own sign-in,
 * token store, provider and sharing services talk to it over HTTP. Each test starts its own server
 * and host and disposes both with await using, so no state carries from one test to the next. The
 * server's DriveStore is used both to seed files before the program acts and to check afterwards
 * what the program changed. Tests that use Drive call host.ConnectAsync before asking a factory
 * for a provider or permission service.
 */
using System.Text;
using Google.Apis.Auth.OAuth2.Responses;
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using PellaFen.GoogleDrive.Authentication;
using PellaFen.Domain;
using PellaFen.Stubs.GoogleStandIn;

namespace PellaFen.Tests;

public sealed class GoogleDriveTests
{
    [Fact]
    public async Task ConnectSignsInThroughBrowserAndStoresAccount()
    {
        // The server starts before the host because StartAsync reads its BaseAddress to build the
        // endpoint settings; await using disposes in reverse order, so the host stops before the
        // server it calls.
        await using var google = await GoogleStandInServer.StartAsync();
        await using var host = await ProgramHost.StartAsync(google: google);

        var status = await host.ConnectAsync();

        Assert.Equal(CloudAuthenticationState.Connected, status.State);
        Assert.Equal("owner@example.com", status.Email);
        // Looks the account up by provider name and the server's user Id as subject, so this
        // checks that the stored row carries that subject and that the AccountId from ConnectAsync
        // names the same row.
        var account = await host.Get<ICloudAccountRepository>().GetByProviderSubjectAsync("google-drive", google.Store.User("owner@example.com").Id, CancellationToken.None);
        Assert.Equal(status.AccountId, account!.Id);
        // A separate status read must agree with the result ConnectAsync returned.
        Assert.Equal(CloudAuthenticationState.Connected, (await host.Get<ICloudAuthenticationService>().GetStatusAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task StatusIsNotConfiguredWithoutOAuthClient()
    {
        await using var google = await GoogleStandInServer.StartAsync();
        // With configureClient false no ClientId or ClientSecret is written to the settings, so
        // ConnectAsync must report NotConfigured and produce no account.
        await using var host = await ProgramHost.StartAsync(google: google, configureClient: false);

        var status = await host.ConnectAsync();

        Assert.Equal(CloudAuthenticationState.NotConfigured, status.State);
        Assert.Null(status.AccountId);
    }

    [Fact]
    public async Task ReconnectKeepsAccountAndLogoutRevokesToken()
    {
        await using var google = await GoogleStandInServer.StartAsync();
        await using var host = await ProgramHost.StartAsync(google: google);
        var authentication = host.Get<ICloudAuthenticationService>();
        var connected = await host.ConnectAsync();

        // Reconnecting with the stored token must return the same AccountId, not a second account.
        var reconnected = await authentication.ReconnectAsync(CancellationToken.None);
        Assert.Equal((CloudAuthenticationState.Connected, connected.AccountId), (reconnected.State, reconnected.AccountId));

        // A stored refresh token that Google reports expired or revoked falls back to the browser.
        var tokens = host.Get<SecureGoogleDataStore>();
        // The active session name is read from settings under this key; the token store keeps each
        // TokenResponse under that session name.
        var session = await host.Get<ISettingsRepository>().GetAsync("authentication.google.active-session", CancellationToken.None);
        var token = await tokens.GetAsync<TokenResponse>(session!);
        // Only the refresh token is altered, and StoreAsync writes the response back under the
        // same session so the next ReconnectAsync reads it.
        token!.RefreshToken = "expired";
        await tokens.StoreAsync(session!, token);
        reconnected = await authentication.ReconnectAsync(CancellationToken.None);
        // The browser fallback must still resolve to the original AccountId.
        Assert.Equal((CloudAuthenticationState.Connected, connected.AccountId), (reconnected.State, reconnected.AccountId));

        await authentication.LogoutAsync(CancellationToken.None);

        // Logout is checked on both sides: the server no longer holds a grant for the user, the
        // status reads Disconnected, and the account row remains but is marked inactive.
        Assert.False(google.Store.HasActiveGrant("owner@example.com"));
        Assert.Equal(CloudAuthenticationState.Disconnected, (await authentication.GetStatusAsync(CancellationToken.None)).State);
        Assert.False((await host.Get<ICloudAccountRepository>().GetAsync(connected.AccountId!.Value, CancellationToken.None))!.IsActive);
    }

    [Fact]
    public async Task OAuthClientConfigurationIsSavedReadAndCleared()
    {
        await using var host = await ProgramHost.StartAsync();
        var configuration = host.Get<IGoogleOAuthConfigurationService>();
        Assert.False((await configuration.GetStatusAsync(CancellationToken.None)).IsConfigured);

        // The id carries leading and trailing spaces, and the saved entry must still read back as
        // valid.
        await configuration.SaveAsync(" id.apps.example ", "secret", CancellationToken.None);
        // The first flag is whether the client is usable, the second whether an entry is stored,
        // as the three checks in this test show: (true, true) after a save.
        Assert.Equal(new OAuthClientConfigurationStatus(true, true), await configuration.GetStatusAsync(CancellationToken.None));

        // A damaged entry reads as present but invalid.
        await host.Get<ISecureCredentialStore>().StoreAsync("google-oauth-client", "desktop-client", Encoding.UTF8.GetBytes("{damaged"), CancellationToken.None);
        // Malformed JSON written under the same service and key makes the entry read as stored but
        // unusable, (false, true).
        Assert.Equal(new OAuthClientConfigurationStatus(false, true), await configuration.GetStatusAsync(CancellationToken.None));

        await configuration.ClearAsync(CancellationToken.None);
        // ClearAsync removes the entry, so both flags are false again.
        Assert.Equal(new OAuthClientConfigurationStatus(false, false), await configuration.GetStatusAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ProviderReadsWritesAndReportsChangesOnDrive()
    {
        await using var google = await GoogleStandInServer.StartAsync();
        await using var host = await ProgramHost.StartAsync(google: google);
        await host.ConnectAsync();
        var owner = google.Store.User("owner@example.com");
        // The folder and file are created straight in the server's store under the owner, so the
        // provider only learns of them by listing.
        var docs = google.Store.Create(owner, "Docs", DriveStore.FolderMimeType, null, []);
        var readme = google.Store.Create(owner, "readme.txt", null, docs.Id, Encoding.UTF8.GetBytes("hello drive"));
        var provider = host.Get<ICloudProviderFactory>().Create("google-drive");
        await provider.AuthenticateAsync(CancellationToken.None);
        // Passing null asks for a starting cursor; it is taken before the provider's own edits so
        // the later GetChangesAsync reports those edits.
        var start = await provider.GetChangesAsync(null, CancellationToken.None);

        // The root listing must hold only Docs, reported with "root" as its parent id.
        var top = Assert.Single(await provider.ListChildrenAsync("root", CancellationToken.None));
        Assert.Equal(("Docs", CloudItemType.Folder, "root"), (top.Name, top.ItemType, top.RemoteParentId));
        Assert.Equal("readme.txt", Assert.Single(await provider.ListChildrenAsync(docs.Id, CancellationToken.None)).Name);
        Assert.Equal("hello drive", await ReadAsync(await provider.OpenReadAsync(readme.Id, CancellationToken.None)));
        // Offset 3 and count 5 over "hello drive" give characters 3 to 7, "lo dr", so the
        // arguments are a start and a length, not a start and an end.
        Assert.Equal("lo dr", await ReadAsync(await provider.OpenReadRangeAsync(readme.Id, 3, 5, CancellationToken.None)));

        // The local file sits in the host's temporary directory and is deleted with it on dispose.
        var local = Path.Combine(host.Directory, "notes.txt");
        await File.WriteAllTextAsync(local, "first");
        var uploaded = await provider.UploadAsync(local, docs.Id, null, CancellationToken.None);
        Assert.Equal("first", Encoding.UTF8.GetString(google.Store.FindAny(uploaded.RemoteId)!.Content));
        await File.WriteAllTextAsync(local, "second version");
        var updated = await provider.UpdateAsync(uploaded.RemoteId, local, null, CancellationToken.None);
        // UpdateAsync replaces the content under the same RemoteId: "second version" is 14 bytes,
        // which must match LogicalSize, and the version must differ from the upload's.
        Assert.Equal(("second version", 14L), (Encoding.UTF8.GetString(google.Store.FindAny(uploaded.RemoteId)!.Content), updated.LogicalSize));
        Assert.NotEqual(uploaded.Version, updated.Version);

        var archive = await provider.CreateFolderAsync("Archive", "root", CancellationToken.None);
        // Rename and move are separate calls on one RemoteId; the GetItemAsync after them checks
        // both took effect.
        await provider.RenameAsync(uploaded.RemoteId, "renamed.txt", CancellationToken.None);
        await provider.MoveAsync(uploaded.RemoteId, archive.RemoteId, CancellationToken.None);
        var moved = await provider.GetItemAsync(uploaded.RemoteId, CancellationToken.None);
        Assert.Equal(("renamed.txt", archive.RemoteId), (moved!.Name, moved.RemoteParentId));
        await provider.DeleteAsync(readme.Id, CancellationToken.None);
        // A deleted item reads back as null rather than throwing.
        Assert.Null(await provider.GetItemAsync(readme.Id, CancellationToken.None));

        // From the starting cursor every edit fits in one page (HasMore false) and a new cursor
        // comes back; reading again from that cursor returns no changes, so cursors move past what
        // they have already returned.
        var changes = await provider.GetChangesAsync(start.NextCursor, CancellationToken.None);
        Assert.False(changes.HasMore);
        Assert.NotEqual(start.NextCursor, changes.NextCursor);
        Assert.Contains(changes.Changes, change => change.RemoteId == readme.Id && change.ChangeType == CloudChangeType.Deleted);
        // The new folder appears as a change whose item sits under root, and the moved file
        // appears under its new name.
        Assert.Contains(changes.Changes, change => change.RemoteId == archive.RemoteId && change.Item?.RemoteParentId == "root");
        Assert.Contains(changes.Changes, change => change.Item?.Name == "renamed.txt");
        Assert.Empty((await provider.GetChangesAsync(changes.NextCursor, CancellationToken.None)).Changes);
    }

    [Fact]
    public async Task SharingGrantsChangesAndRevokesOnFolder()
    {
        await using var google = await GoogleStandInServer.StartAsync();
        await using var host = await ProgramHost.StartAsync(google: google);
        await host.ConnectAsync();
        var folder = google.Store.Create(google.Store.User("owner@example.com"), "Team", DriveStore.FolderMimeType, null, []);
        var sharing = host.Get<ICloudPermissionServiceFactory>().Create("google-drive");

        // The returned PermissionId is what the later change and revoke calls use.
        var granted = await sharing.GrantUserAccessAsync(folder.Id, "member@example.com", CloudPermissionRole.Viewer, CancellationToken.None);
        // An address that is not an email is refused with ArgumentException before any grant is
        // made.
        await Assert.ThrowsAsync<ArgumentException>(() => sharing.GrantUserAccessAsync(folder.Id, "not an email", CloudPermissionRole.Viewer, CancellationToken.None));
        // Promoting a grant to Owner is refused with InvalidOperationException, while the Editor
        // change below succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sharing.ChangeRoleAsync(folder.Id, granted.PermissionId, CloudPermissionRole.Owner, CancellationToken.None));
        var changed = await sharing.ChangeRoleAsync(folder.Id, granted.PermissionId, CloudPermissionRole.Editor, CancellationToken.None);
        Assert.Equal(CloudPermissionRole.Editor, changed.Role);

        var listed = await sharing.ListPermissionsAsync(folder.Id, CancellationToken.None);
        Assert.Contains(listed, permission => permission.Email == "member@example.com" && permission.Role == CloudPermissionRole.Editor && permission.IsDirect);
        Assert.Contains(listed, permission => permission.Email == "owner@example.com" && permission.Role == CloudPermissionRole.Owner);
        // The member's own view on the server must include the folder, so the grant reached the
        // server and not only the program's listing.
        Assert.NotNull(google.Store.Find(google.Store.User("member@example.com"), folder.Id));

        // A new folder starts with inherited permissions on and the right to turn them off;
        // turning them off is checked both in the returned policy and on the server's file.
        var policy = await sharing.GetFolderAccessPolicyAsync(folder.Id, CancellationToken.None);
        Assert.Equal((false, true), (policy.InheritedPermissionsDisabled, policy.CanDisableInheritedPermissions));
        Assert.True((await sharing.SetInheritedPermissionsDisabledAsync(folder.Id, true, CancellationToken.None)).InheritedPermissionsDisabled);
        Assert.True(google.Store.FindAny(folder.Id)!.InheritedPermissionsDisabled);

        // After revoking, the member is gone from the listing and can no longer find the folder on
        // the server.
        await sharing.RevokeAccessAsync(folder.Id, granted.PermissionId, CancellationToken.None);
        Assert.DoesNotContain(await sharing.ListPermissionsAsync(folder.Id, CancellationToken.None), permission => permission.Email == "member@example.com");
        Assert.Null(google.Store.Find(google.Store.User("member@example.com"), folder.Id));
    }

    /// <summary>
    /// Reads the whole stream as text and disposes it; StreamReader defaults to UTF-8 unless a byte
    /// order mark says otherwise.
    /// </summary>
    private static async Task<string> ReadAsync(Stream stream)
    {
        await using (stream)
        {
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }
    }
}
