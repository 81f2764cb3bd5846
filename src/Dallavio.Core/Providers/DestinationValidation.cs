namespace Dallavio.Core.Providers;

/// <summary>
/// Destination state checked before a run. Validation never creates data.
/// </summary>
public sealed class DestinationValidation
{
    /// <summary>
    /// A result from Invalid carries IsValid false and leaves Exists, IsEmpty and free space at
    /// their defaults, so read Error first.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// The destination folder exists before validation.
    /// </summary>
    public bool Exists { get; init; }

    /// <summary>
    /// The destination folder exists and has no visible entries.
    /// Hidden, auxiliary or cloud placeholder entries are not ignored just to make this true.
    /// </summary>
    public bool IsEmpty { get; init; }

    /// <summary>
    /// Free space available to the current user. Null when unknown.
    /// </summary>
    public long? AvailableFreeSpaceBytes { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Error is the only detail set here; callers should not infer that the folder is missing from
    /// Exists being false.
    /// </summary>
    public static DestinationValidation Invalid(string error) => new()
    {
        IsValid = false,
        Error = error
    };
}
