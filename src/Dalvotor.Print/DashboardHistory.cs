/*
 * Records for dashboard history: per-job status entries and daily submitted counts.
 */
namespace Dalvotor.Print;

internal sealed record DashboardEntry(string DeviceId, string Id, string Status, DateTimeOffset UpdatedAt);

internal sealed record DashboardDay(DateOnly Date, int Submitted);
