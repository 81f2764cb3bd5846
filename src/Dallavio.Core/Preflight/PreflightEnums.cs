/*
 * Codes for path and drive checks made before a backup, and the severity a finding carries:
 * informational, warning or blocking.
 */
namespace Dallavio.Core.Preflight;

public enum PreflightCode
{
    EmptyPath,
    InvalidPath,
    DriveRootNotAllowed,
    UncNotAllowed,
    NetworkDriveNotAllowed,
    SourceEqualsDestination,
    SourceUnderDestination,
    DestinationUnderSource,
    CrossTaskDestinationOverlap,
    CrossTaskSourceOverlapsOtherDestination,
    CrossTaskDestinationOverlapsOtherSource,
    DriveIdentityMismatch,
    WeakDriveIdentity,
    DestinationFileSystemUnknown,
}

public enum PreflightSeverity
{
    Info,
    Warning,
    Block,
}
