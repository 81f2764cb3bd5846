namespace Dallavio.Core.Execution;

/// <summary>
/// Represents a single backup error entry recorded during a backup operation.
/// </summary>
/// <param name="RelativePath">Relative path of the item that failed.</param>
/// <param name="Operation">Operation that failed.</param>
/// <param name="Message">Human-readable error message.</param>
public sealed record BackupErrorEntry(string RelativePath, string Operation, string Message);
