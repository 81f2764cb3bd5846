/*
 * A single exclusion rule with a kind, a value and an on/off flag; new rules start enabled unless
 * the constructor is told otherwise.
 */
namespace Dallavio.Core.Domain;

public sealed class BackupExclusion
{
    public ExclusionKind Kind { get; set; }

    public string Value { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Parameterless constructor leaves Kind at the enum's default value and Value empty.
    /// </summary>
    public BackupExclusion()
    {
    }

    public BackupExclusion(ExclusionKind kind, string value, bool enabled = true)
    {
        Kind = kind;
        Value = value;
        Enabled = enabled;
    }
}
