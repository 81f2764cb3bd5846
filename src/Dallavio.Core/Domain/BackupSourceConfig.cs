/*
 * The source folder's local path and, when known, its volume identity.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupSourceConfig
{
    public string LocalPath { get; set; } = "";

    public StorageLocationIdentity? Identity { get; set; }
}
