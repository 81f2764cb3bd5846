/*
 * Gives a test its own empty directory under the system temp path and removes it on disposal.
 * Combine turns backslashes into the platform separator, so tests can write Windows-style relative
 * paths on any OS. WriteFile creates missing parent folders, writes text and can then set a
 * last-write time. Dispose clears file attributes before a recursive delete and ignores IO and
 * access errors, so a failed cleanup never fails a test.
 */
namespace Dallavio.Tests;

public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // The "N" GUID format gives 32 hex digits without hyphens, so each instance gets a
        // distinct folder.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dallavio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] relative)
        => System.IO.Path.Combine([Path, .. relative.Select(r => r.Replace('\\', System.IO.Path.DirectorySeparatorChar))]);

    public string WriteFile(string relative, string content, DateTime? lastWriteUtc = null)
    {
        var full = Combine(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        // The time is set after writing because the write itself updates the last-write time.
        if (lastWriteUtc is { } time)
        {
            File.SetLastWriteTimeUtc(full, time);
        }

        return full;
    }

    public void Dispose()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            {
                // Resetting to Normal clears ReadOnly, which can make Directory.Delete throw on
                // Windows.
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(Path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
