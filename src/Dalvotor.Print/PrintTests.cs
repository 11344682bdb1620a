/*
 * Run checks two things and reports each through assert as an outcome and a name. First,
 * PdfPrinter.Prepare must render a hand-built two-page PDF in page order, keeping each page's
 * orientation. Second, DashboardSnapshot.Create must count only this device's submitted entries of
 * the last seven days.
 */
using System.Text;

namespace Dalvotor.Print;

// Receive and print: a received PDF's pages as the printer gets them; Activity: the 7-day chart of what this computer printed.
static class PrintTests
{
    internal static async Task Run(string directory, Action<bool, string> assert)
    {
        string path = Path.Combine(directory, "two-pages.pdf");
        // 595 x 842 points is A4 portrait; the second box is the same sheet turned landscape.
        File.WriteAllBytes(path, Pdf("0 0 595 842", "0 0 842 595"));
        using (var pdf = await PdfPrinter.Prepare(path, directory, CancellationToken.None))
        {
            // Both the rendered image's pixels and the reported point size must agree with the
            // expected orientation.
            bool Shape(int page, bool portrait) { using var image = Image.FromFile(pdf.Pages[page].ImagePath); return image.Width < image.Height == portrait && pdf.Pages[page].Width < pdf.Pages[page].Height == portrait; }
            assert(pdf.Pages.Count == 2 && Shape(0, true) && Shape(1, false), "print_prepare_renders_each_page_in_order_and_orientation");
        }

        var now = new DateTimeOffset(2026, 3, 15, 12, 0, 0, TimeSpan.Zero);
        DashboardEntry Entry(string device, string status, int daysAgo) => new(device, Guid.NewGuid().ToString("N"), status, now.AddDays(-daysAgo));
        // Of five entries only two count: today's and the one six days ago (15 and 9 March). The
        // one eight days ago falls outside the window, and the failed and other-device entries are
        // excluded.
        var chart = DashboardSnapshot.Create([Entry("this", "submitted", 0), Entry("this", "submitted", 6), Entry("this", "submitted", 8), Entry("this", "failed", 0), Entry("other", "submitted", 0)], "this", now, TimeZoneInfo.Utc);
        assert(chart.Days.Length == 7 && chart.Days[6].Date == new DateOnly(2026, 3, 15) && chart.Days[6].Submitted == 1 && chart.Days[0].Submitted == 1 && chart.Days.Sum(d => d.Submitted) == 2,
            "activity_chart_counts_own_submitted_documents_of_last_seven_days");
    }

    // A plain PDF with one empty page per media box.
    static byte[] Pdf(params string[] boxes)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{string.Join(" ", boxes.Select((_, i) => $"{i + 3} 0 R"))}] /Count {boxes.Length} >>" };
        objects.AddRange(boxes.Select(box => $"<< /Type /Page /Parent 2 0 R /MediaBox [{box}] >>"));
        var text = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
        // The text is ASCII, so the builder's length equals the byte offset that the xref table
        // needs.
        for (int i = 0; i < objects.Count; i++) { offsets.Add(text.Length); text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        int xref = text.Length;
        text.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        text.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }
}
