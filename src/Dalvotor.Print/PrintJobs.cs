namespace Dalvotor.Print;

internal sealed record ClaimedJob(
    string Id, string AttemptToken, string DocumentId, string DocumentName, string Sha256, long SizeBytes,
    string PrinterKey, int Copies, string Color, string Duplex, string Paper, int? DocumentPages);

internal sealed record ClaimResponse(ClaimedJob Job);

// One local history line per job attempt; a class, so the agent can key deferred acknowledgements by it.
internal sealed class JournalEntry
{
    public string Id { get; set; }
    public string DeviceId { get; set; }
    public string AttemptToken { get; set; }
    public string DocumentName { get; set; }
    public string PrinterName { get; set; }
    public string Status { get; set; } = "claimed";
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public bool Acknowledged { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsPrivate { get; set; }
    public bool PermissionRequested { get; set; }
    public string PrivateAttemptId { get; set; }
    public int PrivateResubmitCount { get; set; }
}

// The rendered page images of one PDF; disposing deletes them.
internal sealed class PreparedPdf : IDisposable
{
    public List<(string ImagePath, double Width, double Height)> Pages { get; } = new();
    public void Dispose()
    {
        foreach (var page in Pages)
            try { File.Delete(page.ImagePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
