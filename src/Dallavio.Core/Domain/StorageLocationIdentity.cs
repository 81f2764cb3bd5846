/*
 * Identifies a storage location by its root path plus optional volume label, serial number and
 * System.IO drive type, with a confidence level that starts at Unknown.
 */
using System.IO;

namespace Dallavio.Core.Domain;

public sealed class StorageLocationIdentity
{
    public string RootPath { get; set; } = "";

    public string? VolumeLabel { get; set; }

    public string? VolumeSerialNumber { get; set; }

    public DriveType? DriveType { get; set; }

    public StorageIdentityConfidence Confidence { get; set; } = StorageIdentityConfidence.Unknown;
}
