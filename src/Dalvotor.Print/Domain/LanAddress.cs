/*
 * Decides whether an IP address is in a private or link-local range, and uses that test so that
 * only IPP endpoints on literal local addresses are accepted. It also normalises display text,
 * UUIDs and hashed keys for the two discovery records declared above it.
 */
using System.Net.Sockets;
using System.Text;
namespace Dalvotor.Print;
/// <summary>One printer registration after LAN transport deduplication.</summary>
internal sealed record LanCandidate(string Identity, string Name, string Source, string Address, string? IppUri, string? Model = null);

/// <summary>LAN discovery snapshot with the trust boundary preserved end to end.</summary>
internal sealed record LanScanResult(LanCandidate[] Candidates, bool NetworkAvailable, bool Partial);

/// <summary>RFC1918, link-local and IPv6 ULA predicate used for every LAN trust decision.</summary>
internal static class LanAddress
{
    internal static bool Private(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) return Private(ip.MapToIPv4());
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork) return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        // Masking the first byte with 0xfe matches fc00::/7 unique local addresses, and link-local
        // IPv6 addresses are accepted as well.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && ((b[0] & 0xfe) == 0xfc || ip.IsIPv6LinkLocal);
    }
    internal static Uri CheckedUri(string value)
    {
        if (value.Length > 512 || !Uri.TryCreate(value, UriKind.Absolute, out var u) || u.Scheme is not ("ipp" or "ipps") || u.UserInfo.Length != 0 || u.Query.Length != 0 || u.Fragment.Length != 0 || u.Port is < 1 or > 65535)
            throw new ArgumentException("Invalid local IPP endpoint.");
        // A hostname fails IPAddress.TryParse, so only literal private addresses get through.
        var privateHost = IPAddress.TryParse(u.DnsSafeHost, out var ip) && Private(ip);
        if (!privateHost) throw new ArgumentException("Invalid local IPP endpoint.");
        return u;
    }
    internal static string? Ipp(string address, int port, string path, bool secure = false)
    {
        var privateHost = IPAddress.TryParse(address, out var ip) && Private(ip);
        if (!privateHost || port is < 1 or > 65535 || path.Length > 256 || path.IndexOfAny(new[] { '?', '#', '\\', '\r', '\n', '\0' }) >= 0) return null;
        try { return CheckedUri($"{(secure ? "ipps" : "ipp")}://{(ip!.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + ip + "]" : (object)ip)}:{port}/{path.TrimStart('/')}").AbsoluteUri; }
        catch (ArgumentException) { return null; }
    }
    internal static string Clean(string? value, int maximum = 120) => new((value ?? "").Where(c => !char.IsControl(c)).Take(maximum).ToArray());
    internal static string Key(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    internal static string? Uuid(string? value)
    {
        var clean = (value ?? "").Replace("urn:uuid:", "", StringComparison.OrdinalIgnoreCase).Replace("uuid:", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Either prefix is stripped case-insensitively and the GUID is re-emitted in lowercase
        // hyphenated form, so the same UUID always compares equal.
        return Guid.TryParse(clean, out var g) ? "urn:uuid:" + g.ToString("D") : null;
    }
}
