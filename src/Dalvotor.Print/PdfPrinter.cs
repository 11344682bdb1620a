/*
 * Turns a PDF into one PNG per page in a cache directory and then prints those images with
 * System.Drawing printing. Prepare loads the PDF with Windows.Data.Pdf, checks the page count and
 * page sizes, rasterizes each page and keeps a running byte total against MaxCacheBytes. If any
 * step fails, it disposes the partly filled PreparedPdf. Submit validates the claimed job against
 * the printer, configures a PrintDocument and prints the pages in order through two event handlers
 * that share a page index. FindPaper maps the job's paper id to one of the printer's supported
 * sizes.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Dalvotor.Print;

internal static class PdfPrinter
{
    public const int MaxPages = 200;
    public const long MaxCacheBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Takes the horizontal DPI from a Graphics built on the desktop window handle.
    /// </summary>
    private static uint GetDpiForSystem() { using var screen = Graphics.FromHwnd(IntPtr.Zero); return (uint)screen.DpiX; }

    internal static long AddCacheBytes(long current, long additional)
    {
        // Comparing additional with MaxCacheBytes - current rejects an over-cap total without
        // computing a sum that could overflow; for example, current 500 MiB plus additional 20 MiB
        // throws because 20 > 12.
        if (current < 0 || additional < 0 || current > MaxCacheBytes || additional > MaxCacheBytes - current)
            throw new InvalidDataException(UiText.Get("S349"));
        return current + additional;
    }

    /// <summary>
    /// Measures the file's length on disk, so the file must already exist.
    /// </summary>
    internal static long AddCacheFile(long current, string path) => AddCacheBytes(current, new FileInfo(path).Length);

    public static async Task<PreparedPdf> Prepare(string path, string cacheDirectory, CancellationToken cancellationToken)
    {
        // Created before the try block so that the catch can dispose whatever pages were added
        // before a failure.
        var pdf = new PreparedPdf();
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
            var document = await PdfDocument.LoadFromStreamAsync(stream);
            // Only documents with 1 to MaxPages pages are accepted.
            if (document.PageCount > MaxPages || document.PageCount == 0)
                throw new InvalidDataException(UiText.Format("S338", MaxPages));
            // The source PDF's own size counts toward the cache cap.
            long cacheBytes = AddCacheFile(0, path);
            for (uint i = 0; i < document.PageCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using PdfPage page = document.GetPage(i);
                // Zero, negative, NaN and infinite sizes are rejected before they are used as
                // divisors below.
                if (page.Size.Width <= 0 || page.Size.Height <= 0 || !double.IsFinite(page.Size.Width) || !double.IsFinite(page.Size.Height)) throw new InvalidDataException(UiText.Get("S350"));
                const double pixelsPerPoint = 150d / 72d;
                // Renders at 150 pixels per 72-point inch, reduced so the longer side stays within
                // 5000 px; for example, a 612×792 page uses scale 2.083 and becomes 1275×1650.
                double scale = Math.Min(pixelsPerPoint, 5000d / Math.Max(page.Size.Width, page.Size.Height));
                uint width = (uint)Math.Clamp(Math.Ceiling(page.Size.Width * scale), 1, 5000);
                uint height = (uint)Math.Clamp(Math.Ceiling(page.Size.Height * scale), 1, 5000);
                using var rendered = new InMemoryRandomAccessStream();
                double dpiScale = Math.Max(1, GetDpiForSystem() / 96d);
                await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, Math.Ceiling(width / dpiScale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Ceiling(height / dpiScale)),
                    IsIgnoringHighContrast = true
                });
                cancellationToken.ThrowIfCancellationRequested();
                // Caps each rendered stream at 100 MiB before it is copied into a byte array,
                // which also keeps the int cast below in range.
                if (rendered.Size > 100UL * 1024 * 1024) throw new InvalidDataException(UiText.Get("S349"));
                string imagePath = Path.Combine(cacheDirectory, Guid.NewGuid().ToString("N") + ".png");
                pdf.Pages.Add((imagePath, page.Size.Width, page.Size.Height));
                using var reader = new DataReader(rendered.GetInputStreamAt(0));
                await reader.LoadAsync((uint)rendered.Size);
                byte[] bytes = new byte[(int)rendered.Size];
                reader.ReadBytes(bytes);
                using var memory = new MemoryStream(bytes, false);
                using var source = Image.FromStream(memory);
                // A 24-bit bitmap cleared to white, so any transparent areas of the render come
                // out white.
                using var bitmap = new Bitmap((int)width, (int)height, PixelFormat.Format24bppRgb);
                bitmap.SetResolution(200, 200);
                using var graphics = Graphics.FromImage(bitmap);
                graphics.Clear(Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, (int)width, (int)height);
                bitmap.Save(imagePath, ImageFormat.Png);
                // Includes each written PNG in the total; going over the cap throws and stops
                // preparation.
                cacheBytes = AddCacheFile(cacheBytes, imagePath);
            }
            return pdf;
        }
        catch
        {
            pdf.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks run in order: the printer name must be valid, a virtual printer needs testOutput,
    /// copies must be 1–99 and within the printer's maximum, the option strings must be known
    /// values, and then the printer must support colour, duplex and the named paper.
    /// </summary>
    public static void ValidateOptions(ClaimedJob job, string printerName, string? testOutput = null)
    {
        var settings = new PrinterSettings { PrinterName = printerName };
        if (!settings.IsValid) throw new InvalidOperationException(UiText.Get("S253"));
        if (Printers.IsVirtual(printerName) && testOutput is null) throw new InvalidOperationException(UiText.Get("S254"));
        if (job.Copies is < 1 or > 99 || job.Copies > Printers.MaximumCopies(settings)) throw new InvalidOperationException(UiText.Get("S255"));
        if (job.Color is not "color" and not "mono" ||
            job.Duplex is not "simplex" and not "long_edge" and not "short_edge" ||
            string.IsNullOrWhiteSpace(job.Paper)) throw new InvalidDataException(UiText.Get("S256"));
        if (job.Color == "color" && !settings.SupportsColor) throw new InvalidOperationException(UiText.Get("S257"));
        if (job.Duplex != "simplex" && !settings.CanDuplex) throw new InvalidOperationException(UiText.Get("S258"));
        if (job.Paper != "auto" && FindPaper(settings, job.Paper) is null) throw new InvalidOperationException(UiText.Get("S259"));
    }

    public static void Submit(PreparedPdf pdf, ClaimedJob job, string printerName, CancellationToken cancellationToken, string? testOutput = null)
    {
        ValidateOptions(job, printerName, testOutput);
        using var document = new PrintDocument();
        document.PrintController = new StandardPrintController();
        document.DocumentName = "Remote print - QR inteligente " + job.Id;
        document.PrinterSettings.PrinterName = printerName;
        // Copies were already limited to 99, so the checked cast to short cannot overflow.
        document.PrinterSettings.Copies = checked((short)job.Copies);
        document.PrinterSettings.Collate = true;
        document.PrinterSettings.Duplex = job.Duplex switch
        {
            "long_edge" => Duplex.Vertical,
            "short_edge" => Duplex.Horizontal,
            _ => Duplex.Simplex
        };
        document.DefaultPageSettings.Color = job.Color == "color";
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Keeps the printer's current default paper when the job says "auto" or no match is found.
        document.DefaultPageSettings.PaperSize = FindPaper(document.PrinterSettings, job.Paper) ?? document.DefaultPageSettings.PaperSize;
        // Indexing page 0 relies on Prepare having rejected empty documents.
        document.DefaultPageSettings.Landscape = pdf.Pages[0].Width > pdf.Pages[0].Height;
        if (testOutput is not null)
        {
            // Test output to a file is allowed only on this named printer.
            if (printerName != "Microsoft Print to PDF") throw new InvalidOperationException(UiText.Get("S260"));
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = Path.GetFullPath(testOutput);
        }
        // Shared by both handlers: PrintPage moves it forward after each page, and
        // QueryPageSettings reads it to set up the next page.
        int index = 0;
        document.QueryPageSettings += (_, e) =>
        {
            var page = pdf.Pages[index];
            PaperSize? paper = FindPaper(document.PrinterSettings, job.Paper);
            // The paper lookup runs again for every page, and a non-"auto" size that is no longer
            // found stops printing.
            if (job.Paper != "auto" && paper is null) throw new InvalidOperationException(UiText.Get("S261"));
            if (paper is not null) e.PageSettings.PaperSize = paper;
            e.PageSettings.Landscape = page.Width > page.Height;
            e.PageSettings.Color = job.Color == "color";
        };
        document.PrintPage += (_, e) =>
        {
            if (cancellationToken.IsCancellationRequested) { e.Cancel = true; return; }
            using var image = Image.FromFile(pdf.Pages[index].ImagePath);
            Graphics graphics = e.Graphics ?? throw new InvalidOperationException(UiText.Get("S262"));
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Uses the printable area unless it is empty, in which case it uses the full page
            // bounds.
            RectangleF area = e.PageSettings.PrintableArea is { IsEmpty: false } printable ? printable : e.PageBounds;
            float printableWidth = area.Width;
            float printableHeight = area.Height;
            // Swaps the dimensions when the page is landscape but the area is reported as
            // portrait.
            if (e.PageSettings.Landscape && printableWidth < printableHeight)
            {
                float printableSide = printableHeight;
                printableHeight = printableWidth;
                printableWidth = printableSide;
            }
            // Scales the image to fit inside the area and centres it. For an 800×1100 area and a
            // 1275×1650 image, resize is min(0.627, 0.667) = 0.627, giving 800×1035 drawn at y
            // offset 32.5.
            float resize = Math.Min(printableWidth / image.Width, printableHeight / image.Height);
            var destination = new RectangleF((printableWidth - image.Width * resize) / 2, (printableHeight - image.Height * resize) / 2, image.Width * resize, image.Height * resize);
            graphics.DrawImage(image, destination);
            index++;
            e.HasMorePages = index < pdf.Pages.Count;
        };
        cancellationToken.ThrowIfCancellationRequested();
        document.Print();
        cancellationToken.ThrowIfCancellationRequested();
        // If fewer pages were printed than were prepared, the job is treated as failed.
        if (index != pdf.Pages.Count) throw new InvalidOperationException(UiText.Get("S263"));
    }

    /// <summary>
    /// "auto" returns null; any other value must equal a supported paper's MediaId.
    /// </summary>
    private static PaperSize? FindPaper(PrinterSettings settings, string paper) => paper == "auto"
        ? null
        : Printers.SupportedPaper(settings).FirstOrDefault(p => Printers.MediaId(p) == paper);
}
