// Stands in for WinRT's Windows.Data.Pdf (PdfDocument, PdfPage, PdfPageRenderOptions) as far as PdfPrinter uses them, rendering with Docnet.Core (PDFium) to PNG.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly byte[] bytes;
    private PdfDocument(byte[] bytes)
    {
        this.bytes = bytes;
        using var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1d));
        PageCount = (uint)reader.GetPageCount();
    }
    public uint PageCount { get; }
    public static async Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream stream)
    {
        using var copy = new MemoryStream();
        await stream.AsStream().CopyToAsync(copy);
        return new PdfDocument(copy.ToArray());
    }
    public PdfPage GetPage(uint index) => new(bytes, checked((int)index));
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    public bool IsIgnoringHighContrast { get; set; }
}

public sealed class PdfPage : IDisposable
{
    private const double Precision = 100; // Docnet reports whole units: measure at 1/100 point.
    private readonly byte[] document;
    private readonly int index;
    internal PdfPage(byte[] document, int index)
    {
        this.document = document; this.index = index;
        using var reader = DocLib.Instance.GetDocReader(document, new PageDimensions(Precision));
        using var page = reader.GetPageReader(index);
        Size = (page.GetPageWidth() / Precision, page.GetPageHeight() / Precision);
    }
    public (double Width, double Height) Size { get; } // points
    public Task RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) => Task.Run(() =>
    {
        // Only DestinationWidth sets the scale here, and the height follows the page's
        // proportions; unlike WinRT, DestinationHeight and IsIgnoringHighContrast have no effect.
        using var reader = DocLib.Instance.GetDocReader(document, new PageDimensions(options.DestinationWidth / Size.Width));
        using var page = reader.GetPageReader(index);
        int width = page.GetPageWidth(), height = page.GetPageHeight();
        byte[] pixels = page.GetImage(); // BGRA
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { for (int y = 0; y < height; y++) Marshal.Copy(pixels, y * width * 4, data.Scan0 + y * data.Stride, width * 4); }
        finally { bitmap.UnlockBits(data); }
        bitmap.Save(output.AsStream(), ImageFormat.Png);
    });
    public void Dispose() { }
}
