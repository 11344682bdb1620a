/*
 * Immutable records for one media size and for a printer's default media, color and duplex.
 */
namespace Dalvotor.Print;

internal sealed record MediaSize(string Id, string Label, int WidthMils, int HeightMils);
internal sealed record PrinterDefaults(string MediaId, string Color, string Duplex);
