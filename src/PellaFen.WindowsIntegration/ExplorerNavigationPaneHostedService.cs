/*
 * Adds a folder entry for the current user to the File Explorer navigation pane when the host
 * starts, and only on Windows. StartAsync creates a folder under the user profile. Register then
 * writes per-user keys under HKCU that define a shell class aimed at that folder and list it in
 * the desktop and computer namespaces. A shell change notification follows so Explorer can pick up
 * the entry. Each start rewrites the same keys, so repeated starts overwrite the values. StopAsync
 * does nothing, and the keys stay behind.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PellaFen.WindowsIntegration;

public sealed partial class ExplorerNavigationPaneHostedService : IHostedService
{
    /// <summary>
    /// Used as the class key name, as the namespace subkey names and as the HideDesktopIcons value
    /// names. Changing it leaves keys written under the old value in place.
    /// </summary>
    public const string NavigationPaneClsid = "{303E174A-0102-4637-A8D1-93F8A96F3942}";

    /// <summary>
    /// Written as the Instance CLSID, so the shell creates this class and initializes it from the
    /// InitPropertyBag values below.
    /// </summary>
    private const string FolderShortcutClsid = "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}";
    /// <summary>
    /// Shell event meaning associations changed. It is sent with the ID-list flag and two null item
    /// pointers, because it refers to no particular item.
    /// </summary>
    private const uint ShellChangeNotifyAssociationChanged = 0x08000000;
    private const uint ShellChangeNotifyIdList = 0x0000;

    private static readonly Action<ILogger, string, Exception?> LogRegistered =
        LoggerMessage.Define<string>(
            LogLevel.Information,
            new EventId(7001, nameof(LogRegistered)),
            "PellaFen registered in the File Explorer navigation pane at {SyncRootPath}.");

    private readonly ILogger<ExplorerNavigationPaneHostedService> logger;

    public ExplorerNavigationPaneHostedService(
        ILogger<ExplorerNavigationPaneHostedService> logger)
    {
        this.logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        // Throws before any folder or registry key is written, so a missing process path leaves
        // the system untouched.
        var executablePath = Environment.ProcessPath ??
            throw new InvalidOperationException("Lokasi executable PellaFen tidak tersedia.");
        var syncRootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "PellaFen");
        // Succeeds when the folder already exists, so repeated starts are harmless here.
        Directory.CreateDirectory(syncRootPath);
        Register(executablePath, syncRootPath);
        SHChangeNotify(
            ShellChangeNotifyAssociationChanged,
            ShellChangeNotifyIdList,
            0,
            0);
        LogRegistered(logger, syncRootPath, null);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the whole per-user registration in order. The class key and its subkeys come first,
    /// then the namespace entries that make Explorer show the class. Any key that cannot be created
    /// stops it with an exception, which can leave earlier keys already written.
    /// </summary>
    private static void Register(string executablePath, string syncRootPath)
    {
        var path = $@"Software\Classes\CLSID\{NavigationPaneClsid}";
        using var clsid = CreateKey(path);
        // The default value is the name shown in the pane. IsPinnedToNameSpaceTree set to 1 pins
        // the entry to the tree.
        clsid.SetValue(null, "PellaFen", RegistryValueKind.String);
        clsid.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
        clsid.SetValue("SortOrderIndex", 66, RegistryValueKind.DWord);

        using var icon = CreateKey($@"{path}\DefaultIcon");
        // Icon resource index 0 of the running executable.
        icon.SetValue(null, $"{executablePath},0", RegistryValueKind.ExpandString);

        // The class is served by the system shell32.dll rather than by this application's own
        // code.
        using var server = CreateKey($@"{path}\InProcServer32");
        server.SetValue(
            null,
            Path.Combine(Environment.SystemDirectory, "shell32.dll"),
            RegistryValueKind.ExpandString);

        using var instance = CreateKey($@"{path}\Instance");
        instance.SetValue("CLSID", FolderShortcutClsid, RegistryValueKind.String);

        using var properties = CreateKey($@"{path}\Instance\InitPropertyBag");
        properties.SetValue("Attributes", 0x00000011, RegistryValueKind.DWord);
        // Points the folder shortcut at the folder created in StartAsync.
        properties.SetValue("TargetFolderPath", syncRootPath, RegistryValueKind.ExpandString);

        using var folderState = CreateKey($@"{path}\ShellFolder");
        folderState.SetValue("FolderValueFlags", 0x00000028, RegistryValueKind.DWord);
        folderState.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);

        const string desktopNamespacePath =
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{NavigationPaneClsid}";
        // The desktop namespace entry puts the folder at the root of the navigation pane; the
        // HideDesktopIcons values below keep it off the desktop itself.
        using var desktopNamespace = CreateKey(desktopNamespacePath);
        desktopNamespace.SetValue(null, "PellaFen", RegistryValueKind.String);

        // A second namespace entry so the folder is also listed under the computer node.
        using var computerNamespace = CreateKey(
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace\{NavigationPaneClsid}");
        computerNamespace.SetValue(null, "PellaFen", RegistryValueKind.String);

        using var startPanelVisibility = CreateKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel");
        startPanelVisibility.SetValue(NavigationPaneClsid, 1, RegistryValueKind.DWord);

        using var classicStartMenuVisibility = CreateKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu");
        classicStartMenuVisibility.SetValue(NavigationPaneClsid, 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists and creates it otherwise. A null result becomes an
    /// exception that names the full HKCU path.
    /// </summary>
    private static RegistryKey CreateKey(string path) =>
        Registry.CurrentUser.CreateSubKey(path, writable: true) ??
        throw new InvalidOperationException($@"Registry key tidak dapat dibuat: HKCU\{path}");

    /// <summary>
    /// LibraryImport generates the interop stub at build time, which is why the class is declared
    /// partial.
    /// </summary>
    [LibraryImport("shell32.dll")]
    private static partial void SHChangeNotify(
        uint eventId,
        uint flags,
        nint item1,
        nint item2);
}
