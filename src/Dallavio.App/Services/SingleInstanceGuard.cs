namespace Dallavio.App.Services;

/// <summary>
/// Holds a named mutex for the life of the process. Dispose must run on the thread that acquired
/// it, because only the owning thread can release a mutex.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private Mutex? _mutex;

    /// <summary>
    /// Null after a refusal caused by another instance; set when the mutex could not be created or
    /// opened at all.
    /// </summary>
    public Exception? LastError { get; private set; }

    public bool TryAcquire(string name)
    {
        LastError = null;
        try
        {
            var mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
            if (!createdNew)
            {
                // The mutex already existed, so this handle does not own it.
                mutex.Dispose();
                return false;
            }

            _mutex = mutex;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex;
            return false;
        }
    }

    /// <summary>
    /// Safe to call more than once; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        var mutex = _mutex;
        _mutex = null;
        if (mutex is null) return;
        try { mutex.ReleaseMutex(); }
        finally { mutex.Dispose(); }
    }
}
