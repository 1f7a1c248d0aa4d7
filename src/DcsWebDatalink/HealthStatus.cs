namespace DcsWebDatalink;

/// <summary>The verdict of one health-check stage.</summary>
public enum HealthStatus { Pass, Warn, Fail, Skipped }
