/*
 * Holds a destination scan; IsComplete is true only for the Complete status.
 */
namespace Dallavio.Core.Scanning;

public sealed class DestinationScanResult
{
    public ScanStatus Status { get; init; }

    public bool IsComplete => Status == ScanStatus.Complete;

    public List<ScannedItem> Items { get; init; } = [];
}
