/*
 * Enumerate lists installed printers and the default under the spooler lock, and starts or reuses
 * one capability probe per name. It fills capabilities only for probes that have already
 * succeeded, and stores the probe tasks as the snapshot so HasInventorySnapshot turns true once
 * they all finish. Probe reads PrinterSettings under the same lock, and the Cups helpers read
 * queue options through libcups.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Dalvotor.Print;

// The computer's printers through System.Drawing.Printing; each printer's capabilities are probed once in the
// background (until InvalidateCapabilities) and SnapshotChanged tells when a probe has finished.
internal static class Printers
{
    /// <summary>
    /// spooler serializes every PrinterSettings access in this class; gate only guards the probes
    /// dictionary.
    /// </summary>
    private static readonly object gate = new(), spooler = new();
    /// <summary>
    /// A probe stays cached whatever its outcome, null or faulted included, until
    /// InvalidateCapabilities.
    /// </summary>
    private static readonly Dictionary<string, Task<PrinterCapabilities>> probes = new();
    private static readonly ProbeCompletionNotifications completed = new(() => SnapshotChanged?.Invoke());
    private static Task[] snapshot;
    public static event Action SnapshotChanged;
    /// <summary>
    /// False before the first Enumerate; with no printers installed, the empty snapshot counts as
    /// complete.
    /// </summary>
    public static bool HasInventorySnapshot => Volatile.Read(ref snapshot)?.All(t => t.IsCompleted) == true;

    public static List<PrinterInfo> Enumerate()
    {
        string[] names; string defaultName;
        lock (spooler) { names = PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); defaultName = new PrinterSettings().PrinterName; }
        var printers = new List<PrinterInfo>(); var tasks = new List<Task>();
        foreach (var name in names)
        {
            Task<PrinterCapabilities> probe;
            // Task.Run only schedules the probe, so gate is held briefly; entries for printers
            // that have since gone stay in the dictionary.
            lock (gate) if (!probes.TryGetValue(name, out probe)) probes[name] = probe = Task.Run(() => Probe(name));
            completed.Observe(probe); tasks.Add(probe);
            // Capabilities stay null while the probe runs or after it fails; LocalConnection is
            // null when CUPS has no queue of that name.
            printers.Add(new PrinterInfo(LanAddress.Key(name), name, name == defaultName, IsVirtual(name), Online(name),
                probe.IsCompletedSuccessfully ? probe.Result : null,
                LocalConnection: Cups(name, dest => LanQueueConnection.FromDevice(Option(dest, "device-uri"), Option(dest, "printer-make-and-model")), null)));
        }
        Volatile.Write(ref snapshot, tasks.ToArray());
        return printers;
    }

    /// <summary>
    /// Running probes keep going and stay in the current snapshot; only the next Enumerate starts
    /// fresh ones.
    /// </summary>
    public static void InvalidateCapabilities() { lock (gate) probes.Clear(); }

    // Windows' own file/fax/note printers; they never reach paper.
    public static bool IsVirtual(string name) => name is "Microsoft Print to PDF" or "Microsoft XPS Document Writer" or "Fax" ||
        name.StartsWith("OneNote", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Send To OneNote", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero-sized entries are dropped, and sizes sharing a MediaId keep only the first listed.
    /// </summary>
    public static IEnumerable<PaperSize> SupportedPaper(PrinterSettings settings) => settings.PaperSizes.Cast<PaperSize>()
        .Where(p => p.Width > 0 && p.Height > 0).DistinctBy(MediaId);

    // Common sizes by their portable name (matched by size: Mono lists A4 as 826 x 1169 of kind Custom), others by the driver's.
    private static readonly (string Id, int Width, int Height)[] Standard = [("a4", 827, 1169), ("letter", 850, 1100), ("legal", 850, 1400), ("a3", 1169, 1654), ("a5", 583, 827)];
    /// <summary>
    /// The tolerance is 2 hundredths of an inch each way, so Mono's 826 x 1169 gives "a4"; an
    /// unmatched 400 x 600 size of RawKind 256 gives "win-256-400-600".
    /// </summary>
    public static string MediaId(PaperSize paper) => Standard.FirstOrDefault(s => Math.Abs(s.Width - paper.Width) <= 2 && Math.Abs(s.Height - paper.Height) <= 2).Id
        ?? $"win-{paper.RawKind}-{paper.Width}-{paper.Height}";

    private static PrinterCapabilities Probe(string name)
    {
        lock (spooler)
        {
            var settings = new PrinterSettings { PrinterName = name };
            if (!settings.IsValid) return null;
            var supported = SupportedPaper(settings).ToArray();
            var paper = settings.DefaultPageSettings.PaperSize; // Mono may name a default it did not list (A4 827 vs 826)
            // The default falls back from matching MediaId, to matching name, to the first
            // supported size; it is null when the driver lists none.
            paper = supported.FirstOrDefault(p => MediaId(p) == MediaId(paper)) ?? supported.FirstOrDefault(p => p.PaperName == paper.PaperName) ?? supported.FirstOrDefault();
            var media = supported.Select(p => new MediaSize(MediaId(p), p.PaperName, p.Width * 10, p.Height * 10)).ToArray();
            string[] colors = settings.SupportsColor ? ["color", "mono"] : ["mono"];
            string[] duplex = settings.CanDuplex ? ["simplex", "long_edge", "short_edge"] : ["simplex"];
            return new PrinterCapabilities(media, colors, duplex, new PrinterDefaults(
                paper is null ? null : MediaId(paper),
                settings.SupportsColor && settings.DefaultPageSettings.Color ? "color" : "mono",
                settings.Duplex switch { Duplex.Vertical => "long_edge", Duplex.Horizontal => "short_edge", _ => "simplex" }));
        }
    }

    // What Mono's PrinterSettings leaves out on CUPS: the queue's state and its copies limit (Mono never sets
    // MaximumCopies off Windows; CUPS reports it as copies-supported).
    private static bool Online(string name) => Cups(name, dest =>
        Option(dest, "printer-state") != "5" && Option(dest, "printer-is-accepting-jobs") != "false", false);

    /// <summary>
    /// Uses the settings' limit when positive, otherwise CUPS copies-supported's upper bound (1-999
    /// gives 999). It gives 1 when that attribute is missing or its lower bound is below 1, and 0
    /// when CUPS has no such queue.
    /// </summary>
    internal static int MaximumCopies(PrinterSettings settings) => settings.MaximumCopies > 0 ? settings.MaximumCopies : Cups(settings.PrinterName, dest =>
    {
        var info = cupsCopyDestInfo(IntPtr.Zero, dest);
        try { var copies = cupsFindDestSupported(IntPtr.Zero, dest, info, "copies"); return copies == IntPtr.Zero ? 1 : ippGetRange(copies, 0, out var upper) < 1 ? 1 : upper; }
        finally { cupsFreeDestInfo(info); }
    }, 0);

    private static T Cups<T>(string name, Func<IntPtr, T> read, T missing)
    {
        var dest = cupsGetNamedDest(IntPtr.Zero, name, null);
        if (dest == IntPtr.Zero) return missing;
        // cupsGetNamedDest allocates one destination, which is freed after read, so read must copy
        // out anything it keeps.
        try { return read(dest); } finally { cupsFreeDests(1, dest); }
    }

    /// <summary>
    /// Offsets follow cups_dest_t (name, instance, is_default, num_options, options): num_options
    /// sits after two pointers and one int, and options sits four bytes later; a missing option
    /// yields null.
    /// </summary>
    private static string Option(IntPtr dest, string option) => Marshal.PtrToStringAnsi(
        cupsGetOption(option, Marshal.ReadInt32(dest, 2 * IntPtr.Size + 4), Marshal.ReadIntPtr(dest, 2 * IntPtr.Size + 8)));

    [DllImport("libcups.so.2")] private static extern IntPtr cupsGetNamedDest(IntPtr http, string name, string instance);
    [DllImport("libcups.so.2")] private static extern void cupsFreeDests(int count, IntPtr dests);
    [DllImport("libcups.so.2")] private static extern IntPtr cupsGetOption(string name, int count, IntPtr options);
    [DllImport("libcups.so.2")] private static extern IntPtr cupsCopyDestInfo(IntPtr http, IntPtr dest);
    [DllImport("libcups.so.2")] private static extern void cupsFreeDestInfo(IntPtr info);
    [DllImport("libcups.so.2")] private static extern IntPtr cupsFindDestSupported(IntPtr http, IntPtr dest, IntPtr info, string option);
    [DllImport("libcups.so.2")] private static extern int ippGetRange(IntPtr attribute, int element, out int upper);
}
