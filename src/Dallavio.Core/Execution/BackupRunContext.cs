/*
 * Bundles the scanner, source reader, destination provider and per-run options needed to execute
 * one backup run. Detection defaults to ChangeDetectionOptions.Default, both drive identities
 * default to Weak, and protected destination roots default to an empty list.
 */
using Dallavio.Core.Planning;
using Dallavio.Core.Preflight;
using Dallavio.Core.Providers;
using Dallavio.Core.Scanning;

namespace Dallavio.Core.Execution;

public sealed class BackupRunContext
{
    /// <summary>
    /// The three services are required, so a context cannot be built without them.
    /// </summary>
    public required ISourceScanner Scanner { get; init; }

    public required ISourceFileReader SourceReader { get; init; }

    public required IBackupDestinationProvider Provider { get; init; }

    public ChangeDetectionOptions Detection { get; init; } = ChangeDetectionOptions.Default;

    public bool SkipPathPreflight { get; init; }

    public PreflightReport? PathPreflightReport { get; init; }

    public DriveIdentityComparison SourceIdentity { get; init; } = DriveIdentityComparison.Weak;

    public DriveIdentityComparison DestinationIdentity { get; init; } = DriveIdentityComparison.Weak;

    public bool IsScheduledRun { get; init; }

    public IReadOnlyList<string> ProtectedDestinationRelativeRoots { get; init; } = Array.Empty<string>();
}
