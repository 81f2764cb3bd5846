/*
 * An immutable preflight finding whose code, severity and message are fixed at construction;
 * ToString joins them as "severity: code - message".
 */
namespace Dallavio.Core.Preflight;

public sealed class PreflightIssue
{
    public PreflightIssue(PreflightCode code, PreflightSeverity severity, string message)
    {
        Code = code;
        Severity = severity;
        Message = message;
    }

    public PreflightCode Code { get; }
    public PreflightSeverity Severity { get; }
    public string Message { get; }

    public override string ToString() => $"{Severity}: {Code} - {Message}";
}
