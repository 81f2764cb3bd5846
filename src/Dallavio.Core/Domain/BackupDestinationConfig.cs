/*
 * Describes a backup destination: its kind (local folder by default), a local path and an optional
 * volume identity.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupDestinationConfig
{
    public BackupDestinationType Type { get; set; } = BackupDestinationType.LocalFolder;

    public string LocalPath { get; set; } = "";

    public StorageLocationIdentity? LocalIdentity { get; set; }
}
