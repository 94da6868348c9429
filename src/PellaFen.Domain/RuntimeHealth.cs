namespace PellaFen.Domain;

/// <summary>
/// Four independent flags; Ready is not derived here from the other three.
/// </summary>
public sealed record RuntimeHealth(
    bool NetworkAvailable,
    bool Suspended,
    bool UserPaused,
    bool Ready);
