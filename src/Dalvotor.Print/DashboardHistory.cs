using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Dalvotor.Print;

internal sealed record DashboardEntry(string DeviceId, string Id, string Status, DateTimeOffset UpdatedAt);

internal sealed record DashboardDay(DateOnly Date, int Submitted);
