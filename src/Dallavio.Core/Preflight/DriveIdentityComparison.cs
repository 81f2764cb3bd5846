/*
 * Result of comparing a drive identity: match, mismatch or weak.
 */
namespace Dallavio.Core.Preflight;

public enum DriveIdentityComparison
{
    Match,
    Mismatch,
    Weak,
}
