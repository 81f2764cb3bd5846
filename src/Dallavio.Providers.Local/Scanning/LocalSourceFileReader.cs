/*
 * Answers questions about single source files by relative path. Each call resolves the path
 * against the source root and then checks the path's ancestors for reparse points. GetAbsolutePath
 * throws on either failure, while GetState turns them into Missing or a bare Exists result instead
 * of throwing.
 */
using Dallavio.Core.Scanning;
using Dallavio.Providers.Local.Paths;

namespace Dallavio.Providers.Local.Scanning;

/// <summary>
/// Existence/stat metadata for source files. Resolution rejects paths that escape the root
/// and paths that pass through a symbolic link or junction (see PhysicalPathSafety).
/// </summary>
public sealed class LocalSourceFileReader : ISourceFileReader
{
    private readonly LocalPathResolver _resolver;

    public LocalSourceFileReader(string sourceRoot)
    {
        _resolver = new LocalPathResolver(sourceRoot);
    }

    public string GetAbsolutePath(string relativePath)
    {
        if (!_resolver.TryResolve(relativePath, out var full, out var err))
            throw new InvalidOperationException($"Invalid source path '{relativePath}': {err}");
        if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(full))
            throw new InvalidOperationException($"Refusing to read source path '{relativePath}' through a symbolic link or junction.");
        return full;
    }

    public SourceFileState GetState(string relativePath)
    {
        if (!_resolver.TryResolve(relativePath, out var full, out _))
            return SourceFileState.Missing;

        // Only existence is reported here, with no size, time or attributes, so nothing is read
        // through the link; the check also covers ancestors above the source root.
        if (PhysicalPathSafety.ContainsReparsePointInExistingAncestors(full))
            return Path.Exists(full) ? new SourceFileState { Exists = true } : SourceFileState.Missing; // not statted through a reparse point

        // Directories are reported without a length or timestamps.
        if (Directory.Exists(full))
            return new SourceFileState { Exists = true, IsDirectory = true };

        if (!File.Exists(full))
            return SourceFileState.Missing;

        // Size and write time come from FileInfo; the UTC write time is wrapped with a zero
        // offset.
        var info = new FileInfo(full);
        return new SourceFileState
        {
            Exists = true,
            IsDirectory = false,
            Length = info.Length,
            LastWriteTimeUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            IsReadOnly = (info.Attributes & FileAttributes.ReadOnly) != 0,
            IsHidden = (info.Attributes & FileAttributes.Hidden) != 0,
        };
    }
}
