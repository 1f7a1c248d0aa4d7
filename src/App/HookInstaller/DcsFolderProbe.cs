/*
 * Record pairing a folder path with three optional UTC timestamps.
 */
using System;

namespace App.HookInstaller;

internal readonly record struct DcsFolderProbe(string Folder, DateTime? DcsLogUtc, DateTime? LogsDirUtc, DateTime? FolderUtc);
