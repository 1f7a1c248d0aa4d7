namespace DcsWebDatalink;

/// <summary>Why the hook deploy is off: nothing, its files, or the Export.lua entry.</summary>
public enum DeployIssue { None, FilesMissingOrOutdated, ExportEntryProblem }
