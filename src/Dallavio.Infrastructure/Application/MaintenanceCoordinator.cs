/*
 * Result holders for maintenance deletes and adoption, each carrying a maintenance document that
 * defaults to a new instance.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Maintenance;

namespace Dallavio.Infrastructure.Application;

public sealed class MaintenanceDeleteOperationResult
{
    public string? Message { get; init; }
    /// <summary>
    /// Any non-blank message marks the delete as blocked.
    /// </summary>
    public bool Blocked => !string.IsNullOrWhiteSpace(Message);
    public MaintenanceDeleteResult DeleteResult { get; init; } = new();
    public MaintenanceDocument Document { get; init; } = new();
}

public sealed class MaintenanceAdoptResult
{
    public bool Adopted { get; init; }
    public string? Message { get; init; }
    public MaintenanceDocument Document { get; init; } = new();
}
