/*
 * Accumulates issues in insertion order. IsBlocked, HasWarnings and Has rescan the list on each
 * call, so they also see issues added directly to Issues.
 */
namespace Dallavio.Core.Preflight;

public sealed class PreflightReport
{
    public List<PreflightIssue> Issues { get; } = [];

    public bool IsBlocked => Issues.Exists(i => i.Severity == PreflightSeverity.Block);

    public bool HasWarnings => Issues.Exists(i => i.Severity == PreflightSeverity.Warning);

    public void Add(PreflightCode code, PreflightSeverity severity, string message)
        => Issues.Add(new PreflightIssue(code, severity, message));

    public bool Has(PreflightCode code) => Issues.Exists(i => i.Code == code);
}
