namespace PellaFen.Domain;

/// <summary>
/// Four independent flags; the shown code does not derive Ready from the other three.
/// </summary>
public sealed record RuntimeHealth(
    bool NetworkAvailable,
    bool Suspended,
    bool UserPaused,
    bool Ready);
