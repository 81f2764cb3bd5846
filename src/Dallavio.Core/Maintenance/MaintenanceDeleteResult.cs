namespace Dallavio.Core.Maintenance;

public sealed record MaintenanceDeleteItemResult(string RelativePath, MaintenanceDeleteOutcome Outcome);

/// <summary>
/// One result per item that was reached; items after a cancellation get none.
/// </summary>
public sealed class MaintenanceDeleteResult
{
    public List<MaintenanceDeleteItemResult> Items { get; } = [];

    public int DeletedCount => Items.Count(i => i.Outcome == MaintenanceDeleteOutcome.Deleted);

    public bool Cancelled { get; set; }
}
