/*
 * Creates private cloud folders with an initial member list, then lists and changes who can access
 * a chosen folder. On Loaded, the connection status supplies the account id that every later
 * service call needs. Without that id, no folders load and the mutation buttons are disabled.
 * Members are staged in memory and sent together with the folder name on create, after which the
 * folder list reloads and the new folder is selected. Selecting a folder reloads its permissions,
 * and a grant, role change or revoke is only reported as verified when that reload succeeds.
 * Service exceptions end up as text in the status line.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using PellaFen.Application.Cloud;
using PellaFen.Domain;

namespace PellaFen;

public partial class PrivateFoldersWindow : Window
{
    private readonly ICloudAuthenticationService _authenticationService;
    private readonly IPrivateFolderService _privateFolderService;
    private readonly IFolderAccessService _folderAccessService;
    /// <summary>
    /// Members collected before creation, with emails unique case-insensitively; the list is
    /// emptied only after a create succeeds.
    /// </summary>
    private readonly ObservableCollection<StagedMember> _stagedMembers = new();
    /// <summary>
    /// Rebuilt from scratch on each folder refresh, so earlier FolderChoice instances are discarded
    /// rather than reused.
    /// </summary>
    private readonly ObservableCollection<FolderChoice> _folders = new();
    private readonly ObservableCollection<PermissionChoice> _permissions = new();
    /// <summary>
    /// Null until Loaded finds a connected account; handlers that call the services check it first
    /// and refuse to act without it.
    /// </summary>
    private Guid? _accountId;

    public PrivateFoldersWindow(
        ICloudAuthenticationService authenticationService,
        IPrivateFolderService privateFolderService,
        IFolderAccessService folderAccessService)
    {
        _authenticationService = authenticationService;
        _privateFolderService = privateFolderService;
        _folderAccessService = folderAccessService;

        InitializeComponent();

        // Both combo boxes share one array of choices, Viewer and Editor.
        RoleChoice[] editorOrViewer =
        [
            new("Viewer", CloudPermissionRole.Viewer),
            new("Editor", CloudPermissionRole.Editor)
        ];
        NewMemberRoleComboBox.ItemsSource = editorOrViewer;
        ManageRoleComboBox.ItemsSource = editorOrViewer;
        // Index 0 makes Viewer the default, so staging and the manage actions have a role before
        // the user picks one.
        NewMemberRoleComboBox.SelectedIndex = 0;
        ManageRoleComboBox.SelectedIndex = 0;
        StagedMembersListBox.ItemsSource = _stagedMembers;
        FolderComboBox.ItemsSource = _folders;
        PermissionsListBox.ItemsSource = _permissions;
        // Status is fetched in Loaded rather than here because the call is asynchronous and its
        // errors must reach the status line.
        Loaded += HandleLoadedAsync;
    }

    private async void HandleLoadedAsync(object sender, RoutedEventArgs e)
    {
        // A failed status or folder listing is shown in the status line, like a failed click.
        await RunMutationAsync(async () =>
        {
            var status = await _authenticationService.GetStatusAsync(CancellationToken.None);
            // Both conditions are required, because a connected status without an account id still
            // leaves nothing to pass to the services.
            if (!status.IsConnected || status.AccountId is null)
            {
                SetStatus("Hubungkan akun Google terlebih dahulu.");
                SetMutationButtons(false);
                return;
            }

            _accountId = status.AccountId;
            // No id is passed, so the first listed folder becomes selected, which in turn loads
            // its permissions.
            await RefreshFoldersAsync();
        });
    }

    private void HandleStageMember(object sender, RoutedEventArgs e)
    {
        // Trimming here means both the duplicate check and the stored email ignore surrounding
        // spaces.
        var email = NewMemberEmailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) ||
            NewMemberRoleComboBox.SelectedItem is not RoleChoice roleChoice)
        {
            SetStatus("Isi email dan pilih role Viewer atau Editor.");
            return;
        }

        if (_stagedMembers.Any(value => string.Equals(
                value.Email,
                email,
                StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus("Email tersebut sudah ada di daftar.");
            return;
        }

        _stagedMembers.Add(new StagedMember(email, roleChoice.Role));
        // The text box is cleared only on success, so rejected input stays available for editing.
        NewMemberEmailTextBox.Clear();
        SetStatus("Anggota ditambahkan ke daftar pembuatan.");
    }

    private void HandleRemoveStagedMember(object sender, RoutedEventArgs e)
    {
        if (StagedMembersListBox.SelectedItem is StagedMember member)
            _stagedMembers.Remove(member);
    }

    private async void HandleCreateFolderAsync(object sender, RoutedEventArgs e)
    {
        if (_accountId is not { } accountId)
        {
            SetStatus("Hubungkan akun Google terlebih dahulu.");
            return;
        }

        await RunMutationAsync(async () =>
        {
            // The spread copies the staged members into a new collection, so clearing
            // _stagedMembers afterwards does not touch the request.
            var created = await _privateFolderService.CreateAsync(new CreatePrivateFolderRequest(
                accountId,
                FolderNameTextBox.Text,
                [.. _stagedMembers.Select(value => new PrivateFolderMember(value.Email, value.Role))]), CancellationToken.None);
            // Reached only if CreateAsync returned; a thrown exception leaves the name and staged
            // members in place for another attempt.
            FolderNameTextBox.Clear();
            _stagedMembers.Clear();
            // Passing the new RemoteId selects the created folder, whose selection change then
            // loads its permissions.
            await RefreshFoldersAsync(created.RemoteId);
            SetStatus($"Private folder '{created.Name}' berhasil dibuat dan ACL telah diverifikasi.");
        });
    }

    private async void HandleFolderSelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Also fires when _folders is cleared and the selection becomes null; the refresh then
        // just empties the list and returns false.
        await RefreshPermissionsAsync();
    }

    private void HandlePermissionSelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Clearing _permissions raises this with no selection, which must not reset the manage
        // fields.
        if (PermissionsListBox.SelectedItem is not PermissionChoice selected)
            return;

        // Principals without an email leave the text box empty.
        ManageEmailTextBox.Text = selected.Email ?? string.Empty;
        // Owner has no RoleChoice, so selecting an owner yields null and clears the role
        // selection.
        ManageRoleComboBox.SelectedItem = ManageRoleComboBox.Items
            .Cast<RoleChoice>()
            .FirstOrDefault(value => value.Role == selected.Role);
    }

    private async void HandleAddUserAsync(object sender, RoutedEventArgs e)
    {
        if (!TryGetManageContext(out var accountId, out var folder, out var role))
            return;

        await RunMutationAsync(async () =>
        {
            // The email comes from the text box, not the selected permission, so any new address
            // can be granted.
            await _folderAccessService.GrantAccessAsync(accountId, folder.RemoteId, ManageEmailTextBox.Text, role.Role, CancellationToken.None);
            if (await RefreshPermissionsAsync())
                SetStatus("Akses pengguna berhasil ditambahkan dan diverifikasi di Google Drive.");
        });
    }

    private async void HandleChangeRoleAsync(object sender, RoutedEventArgs e)
    {
        // The permission id and its non-owner role come from the list selection, while the new
        // role comes from ManageRoleComboBox.
        if (!TryGetManageContext(out var accountId, out var folder, out var role) ||
            PermissionsListBox.SelectedItem is not PermissionChoice permission ||
            permission.Role == CloudPermissionRole.Owner ||
            string.IsNullOrWhiteSpace(permission.PermissionId))
        {
            SetStatus("Pilih pengguna non-owner yang rolenya akan diubah.");
            return;
        }

        await RunMutationAsync(async () =>
        {
            await _folderAccessService.ChangeRoleAsync(accountId, folder.RemoteId, permission.PermissionId, role.Role, CancellationToken.None);
            if (await RefreshPermissionsAsync())
                SetStatus("Role pengguna berhasil diubah dan diverifikasi.");
        });
    }

    private async void HandleRemoveUserAsync(object sender, RoutedEventArgs e)
    {
        // Removal skips TryGetManageContext, so it needs neither a role nor an email in the text
        // box.
        if (_accountId is not { } accountId ||
            FolderComboBox.SelectedItem is not FolderChoice folder ||
            PermissionsListBox.SelectedItem is not PermissionChoice permission ||
            permission.Role == CloudPermissionRole.Owner ||
            string.IsNullOrWhiteSpace(permission.PermissionId))
        {
            SetStatus("Pilih pengguna non-owner yang akan dihapus.");
            return;
        }

        await RunMutationAsync(async () =>
        {
            await _folderAccessService.RevokeAccessAsync(accountId, folder.RemoteId, permission.PermissionId, CancellationToken.None);
            if (await RefreshPermissionsAsync())
                SetStatus("Akses pengguna berhasil dihapus dan diverifikasi.");
        });
    }

    private async void HandleRefreshAsync(object sender, RoutedEventArgs e)
    {
        await RefreshPermissionsAsync();
    }

    /// <summary>
    /// With selectRemoteId null no RemoteId matches, so the first folder is chosen; with an empty
    /// list the selection becomes null.
    /// </summary>
    private async Task RefreshFoldersAsync(string? selectRemoteId = null)
    {
        if (_accountId is not { } accountId)
            return;

        var folders = await _privateFolderService.ListAsync(accountId, CancellationToken.None);
        // Clearing drops the combo selection, so a selection change fires before the new items are
        // added.
        _folders.Clear();
        foreach (var folder in folders)
            _folders.Add(new FolderChoice(folder));

        FolderComboBox.SelectedItem = _folders.FirstOrDefault(value =>
            string.Equals(value.RemoteId, selectRemoteId, StringComparison.Ordinal)) ?? _folders.FirstOrDefault();
        // Buttons are enabled after any successful listing, even an empty one, so a first folder
        // can still be created.
        SetMutationButtons(true);
        if (_folders.Count == 0)
            SetStatus("Belum ada private folder terkelola.");
    }

    /// <summary>
    /// False when no folder is selected or the reload failed, so a caller does not report a change
    /// as verified.
    /// </summary>
    private async Task<bool> RefreshPermissionsAsync()
    {
        // Cleared before the checks so a previous folder's permissions never remain visible after
        // deselection or a failed load.
        _permissions.Clear();
        if (_accountId is not { } accountId ||
            FolderComboBox.SelectedItem is not FolderChoice folder)
            return false;

        try
        {
            var permissions = await _folderAccessService.GetPermissionsAsync(accountId, folder.RemoteId, true, CancellationToken.None);
            // A load that a later folder selection overtook shows nothing, and the list is cleared
            // again here so that overlapping loads of one folder never append twice.
            if (!ReferenceEquals(FolderComboBox.SelectedItem, folder))
                return true;
            _permissions.Clear();
            // Sorted by the role's enum order, then by email ignoring case.
            foreach (var permission in permissions
                         .OrderBy(value => value.Role)
                         .ThenBy(value => value.PrincipalEmail, StringComparer.OrdinalIgnoreCase))
            {
                _permissions.Add(new PermissionChoice(permission));
            }

            SetStatus($"ACL '{folder.Name}' diverifikasi: {_permissions.Count} permission.");
            return true;
        }
        catch (Exception exception)
        {
            // A failed load leaves the list empty and returns false, so the caller keeps this
            // message instead of a success message.
            SetStatus(exception.Message);
            return false;
        }
    }

    private bool TryGetManageContext(
        out Guid accountId,
        out FolderChoice folder,
        out RoleChoice role)
    {
        // Out parameters must be assigned on every path, so defaults are filled first, with
        // Guid.Empty standing for a missing account.
        accountId = _accountId ?? Guid.Empty;
        folder = FolderComboBox.SelectedItem as FolderChoice;
        role = ManageRoleComboBox.SelectedItem as RoleChoice;
        // An email of only spaces counts as missing.
        if (accountId == Guid.Empty || folder is null || role is null ||
            string.IsNullOrWhiteSpace(ManageEmailTextBox.Text))
        {
            SetStatus("Pilih folder, isi email, dan pilih role.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Wraps every mutation so a service exception becomes status text instead of leaving an async
    /// void handler on the dispatcher.
    /// </summary>
    private async Task RunMutationAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message);
        }
    }

    /// <summary>
    /// Only these four buttons change; staging, removing staged members and refresh stay usable
    /// regardless.
    /// </summary>
    private void SetMutationButtons(bool enabled)
    {
        CreateFolderButton.IsEnabled = enabled;
        AddUserButton.IsEnabled = enabled;
        ChangeRoleButton.IsEnabled = enabled;
        RemoveUserButton.IsEnabled = enabled;
    }

    private void SetStatus(string message) => StatusText.Text = message;

    private sealed record RoleChoice(string Label, CloudPermissionRole Role);
    private sealed record StagedMember(string Email, CloudPermissionRole Role)
    {
        public override string ToString() => $"{Email} · {Role}";
    }

    /// <summary>
    /// A class, so RefreshPermissionsAsync can detect an overtaken load by reference even when a
    /// reload yields a folder with the same values.
    /// </summary>
    private sealed class FolderChoice
    {
        public FolderChoice(PrivateFolderSummary folder)
        {
            RemoteId = folder.RemoteId;
            Name = folder.Name;
            // For example, a folder "Docs" at path "Team/Docs" is listed as "Docs · Team/Docs".
            DisplayName = $"{folder.Name} · {folder.RelativePath}";
        }

        public string RemoteId { get; }
        public string Name { get; }
        public string DisplayName { get; }
    }

    private sealed class PermissionChoice
    {
        public PermissionChoice(FolderPermission permission)
        {
            PermissionId = permission.ProviderPermissionId;
            Email = permission.PrincipalEmail;
            Role = permission.Role;
            // The label falls back from email to principal id to "unknown", for example "u-1 ·
            // Viewer · inherited" for a principal without an email.
            DisplayName = $"{permission.PrincipalEmail ?? permission.PrincipalId ?? "unknown"} · {permission.Role}" +
                          (permission.IsDirect ? " · direct" : " · inherited");
        }

        public string PermissionId { get; }
        public string? Email { get; }
        public CloudPermissionRole Role { get; }
        public string DisplayName { get; }
    }
}
