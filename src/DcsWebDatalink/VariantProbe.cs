namespace DcsWebDatalink;

/// <summary>Per-folder modification times.</summary>
internal readonly record struct VariantProbe(
    string Folder,
    DateTime? DcsLogUtc,
    DateTime? LogsDirUtc,
    DateTime? FolderUtc);
