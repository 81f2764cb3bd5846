namespace Dallavio.Core.Providers;

/// <summary>
/// Raised when a source file changes during scan/copy and can no longer be trusted.
/// </summary>
public sealed class SourceChangedDuringCopyException : Exception
{
    /// <summary>
    /// The path is kept relative so the message and RelativePath match the task's relative-path
    /// identity.
    /// </summary>
    public SourceChangedDuringCopyException(string relativePath)
        : base($"Source file changed during copy: {relativePath}")
    {
        RelativePath = relativePath;
    }

    public string RelativePath { get; }
}
