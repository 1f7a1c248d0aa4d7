namespace DcsWebDatalink;

/// <summary>How one deployed artifact compares with what this build would install.</summary>
public enum ArtifactState { Current, Missing, Stale, NotShipped, NoFolder }
