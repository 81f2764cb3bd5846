using Dallavio.Core.Domain;

namespace Dallavio.Core.Preflight;

/// <summary>
/// Compares drive identity evidence. A volume serial, label or DriveType are never unique
/// and never prove that the folder that was validated earlier still refers to the same place.
/// </summary>
public static class DriveIdentity
{
    public static DriveIdentityComparison Compare(
        StorageLocationIdentity? expected,
        StorageLocationIdentity? actual)
    {
        // Without evidence on both sides nothing can be proved either way, so the result is Weak
        // rather than Mismatch.
        if (expected is null || actual is null)
        {
            return DriveIdentityComparison.Weak;
        }

        bool expectedHasSerial = !string.IsNullOrWhiteSpace(expected.VolumeSerialNumber);
        bool actualHasSerial = !string.IsNullOrWhiteSpace(actual.VolumeSerialNumber);

        // A serial is strong evidence only together with the relative path. Match still has
        // to go through the path/root check and must not be shown as absolute folder identity.
        if (expectedHasSerial && actualHasSerial)
        {
            // Serials compare case-insensitively, so "ab12" and "AB12" match.
            if (!string.Equals(expected.VolumeSerialNumber, actual.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                return DriveIdentityComparison.Mismatch;
            }

            // Match here covers only the volume; the caller still has to confirm the path below
            // the root.
            return DriveIdentityComparison.Match;
        }

        // Label and DriveType are only metadata; they are deliberately ignored here. Old
        // formats without any evidence remain relative-only and are treated conservatively.
        return DriveIdentityComparison.Weak;
    }

    /// <summary>
    /// Local folders are not strong filesystem identity by themselves. Serial present: Strong.
    /// Label with DriveType but no serial: Partial. Anything else: Unknown.
    /// This is a category for ranking, not a static folder claim.
    /// </summary>
    public static StorageIdentityConfidence ComputeConfidence(StorageLocationIdentity? identity)
    {
        if (identity is null)
        {
            return StorageIdentityConfidence.Unknown;
        }

        if (!string.IsNullOrWhiteSpace(identity.VolumeSerialNumber))
        {
            return StorageIdentityConfidence.Strong;
        }

        // Both a label and a DriveType are required; a label alone stays Unknown.
        if (!string.IsNullOrWhiteSpace(identity.VolumeLabel) && identity.DriveType is not null)
        {
            return StorageIdentityConfidence.Partial;
        }

        return StorageIdentityConfidence.Unknown;
    }
}
