using Dallavio.Core.Serialization;

namespace Dallavio.Infrastructure.Logging;

/// <summary>
/// An append-only log with one JSON object per line.
/// </summary>
public sealed class JsonlLog
{
    // One lock for every log, so two instances on the same file never interleave a line.
    private static readonly object WriteLock = new();
    private readonly string _path;

    public JsonlLog(string path)
    {
        _path = path;
    }

    public void Append(object entry)
    {
        var line = DallavioJson.SerializeLine(entry) + "\n";
        lock (WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.AppendAllText(_path, line);
        }
    }

    public IReadOnlyList<string> ReadLines()
    {
        lock (WriteLock)
        {
            return File.Exists(_path)
                ? File.ReadAllLines(_path).Where(l => l.Length > 0).ToList()
                : [];
        }
    }
}
