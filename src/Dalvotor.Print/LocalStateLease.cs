/*
 * Holds exclusive cross-process locks on lock files in a state directory by keeping a FileStream
 * open with no sharing. While a lease is alive, a second opener of the same file gets a
 * sharing-violation IOException until the lease is disposed. Agent fails at once with
 * LocalStateInUseException, while SettingsWrite retries for about two seconds.
 */
namespace Dalvotor.Print;

// A fail-closed cross-process lease for one local agent identity. The handle
// is intentionally unshared so credentials cannot be replaced underneath it.
internal sealed class LocalStateLease : IDisposable
{
    private readonly FileStream handle;
    private LocalStateLease(FileStream handle) => this.handle = handle;

    internal static LocalStateLease Agent(string directory)
    {
        Directory.CreateDirectory(directory);
        // OpenOrCreate makes the lock file on first use; IOExceptions that are not sharing
        // violations pass through unchanged.
        try { return Open(Path.Combine(directory, "agent.instance.lock")); }
        catch (IOException e) when (SharingViolation(e)) { throw new LocalStateInUseException(e); }
    }

    internal static LocalStateLease SettingsWrite(string directory)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            // Unlike Agent, this does not create the directory. Each sharing violation waits 20 ms
            // and retries; once two seconds have elapsed the filter turns false and the
            // IOException reaches the caller.
            try { return Open(Path.Combine(directory, "settings.write.lock")); }
            catch (IOException e) when (SharingViolation(e) && timer.Elapsed < TimeSpan.FromSeconds(2))
            { Thread.Sleep(20); }
        }
    }

    private static LocalStateLease Open(string path)
        => new(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.None));

    private static bool SharingViolation(IOException error)
    {
        // Keeps the low 16 bits of HResult, where the platform error code sits, and compares them
        // with the listed codes.
        int code = error.HResult & 0xffff;
        return code is 32 or 33 or 11; // 11: EWOULDBLOCK, .NET's sharing violation on Linux
    }

    public void Dispose() => handle.Dispose();
}

internal sealed class LocalStateInUseException : IOException
{
    public LocalStateInUseException(Exception inner)
        : base(UiText.Get("S075") + UiText.Get("S076"), inner) { }
}

internal sealed class LocalStateChangedException : IOException
{
    public LocalStateChangedException()
        : base(UiText.Get("S077") + UiText.Get("S078")) { }
}
