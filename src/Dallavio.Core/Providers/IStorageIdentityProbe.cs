/*
 * Looks up the storage identity of a root path, which may be null.
 */
namespace Dallavio.Core.Providers;

public interface IStorageIdentityProbe
{
    Domain.StorageLocationIdentity? GetIdentity(string rootPath);
}
