/*
 * PrepareAsync renders a job into a fresh print-<guid> folder that is recorded in live, and
 * returns a PreparedPrint that owns the images and the folder. Its SubmitAsync goes through Spool,
 * and EnsureHealthy checks Spool's newest task. Disposing the PreparedPrint releases the folder,
 * and CleanupOrphanedScratch deletes any print-* folder that live does not hold.
 */
namespace Dalvotor.Print;

// Renders and spools one job in its own scratch folder under the cache; one hand-off to the spooler at a time.
internal static class PrintProcessBoundary
{
    private static readonly HashSet<string> live = new();
    private static Task spooling = Task.CompletedTask;

    internal static void EnsureHealthy()
    {
        if (!spooling.IsCompleted) throw new InvalidOperationException("An earlier print is still being handed to the spooler.");
    }

    internal static async Task<PreparedPrint> PrepareAsync(ClaimedJob job, string printerName, string file, string cacheDirectory, CancellationToken token, string? testOutput)
    {
        PdfPrinter.ValidateOptions(job, printerName, testOutput);
        var scratch = Path.Combine(cacheDirectory, "print-" + Guid.NewGuid().ToString("N"));
        // Registered before the folder exists, so a concurrent CleanupOrphanedScratch cannot take
        // it for an orphan.
        lock (live) live.Add(scratch);
        try
        {
            Directory.CreateDirectory(scratch);
            return new PreparedPrint(await PdfPrinter.Prepare(file, scratch, token), job, printerName, testOutput, scratch);
        }
        catch { Release(scratch); throw; }
    }

    internal static void CleanupOrphanedScratch(string cacheDirectory)
    {
        foreach (var directory in Directory.EnumerateDirectories(cacheDirectory, "print-*"))
            lock (live) if (!live.Contains(directory)) Release(directory);
    }

    /// <summary>
    /// The task is stored under the lock; when calls overlap, EnsureHealthy only sees the last one.
    /// </summary>
    internal static Task Spool(Action submit) { lock (live) return spooling = Task.Run(submit); }

    internal static void Release(string scratch)
    {
        // Delete errors are swallowed and the folder still leaves live, so a later cleanup pass
        // can retry it.
        try { Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        lock (live) live.Remove(scratch);
    }
}

internal sealed class PreparedPrint(PreparedPdf pdf, ClaimedJob job, string printerName, string? testOutput, string scratch) : IAsyncDisposable
{
    public int PageCount => pdf.Pages.Count;
    public Task SubmitAsync(CancellationToken token) =>
        PrintProcessBoundary.Spool(() => PdfPrinter.Submit(pdf, job, printerName, token, testOutput));
    public ValueTask DisposeAsync()
    {
        pdf.Dispose();
        PrintProcessBoundary.Release(scratch);
        return ValueTask.CompletedTask;
    }
}
