namespace App.HookInstaller;

/// <summary>Install state of the hook scripts (HookInstaller2) and of the ASI loader (LoaderInstaller).</summary>
public enum InstallState { Unknown, NotFound, Installed, DifferentVersion, SavedGamesUnknown, NotInstalled, Linked, Outdated }

/// <summary>Hook state of one Saved Games folder. NotInstalled (no hook file) is the zero value.</summary>
internal enum HookFolderStatus { NotInstalled, NeedsInstall, StrayReference, Current }
