/*
 * Decodes multicast DNS-SD and WS-Discovery responses into printer candidates. LanDns builds a PTR
 * query, Parse turns a response packet into a bounded record list, and Candidates joins SRV, TXT
 * and A/AAAA records into LanCandidate entries that are passed to LanDiscovery.Merge. LanWsd
 * builds a print-device Probe and keeps only ProbeMatch replies that echo its MessageID and
 * advertise an endpoint on the sender's own private address.
 */
using System.Buffers.Binary;
using System.Xml;
using System.Xml.Linq;
namespace Dalvotor.Print;

/// <summary>Bounded RFC6762 DNS-SD decoder. It never trusts lengths or compression offsets.</summary>
internal static class LanDns
{
    internal sealed record Record(string Name, ushort Type, byte[] Value, string? Target = null, int Port = 0);
    static ushort U16(byte[] data, int p) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p, 2));
    /// <summary>
    /// Reads a possibly compressed name starting at offset and moves offset past it. A
    /// visited-offset set and a 64-step cap stop pointer loops; for example, bytes C0 0C jump to
    /// offset 12.
    /// </summary>
    internal static string Name(byte[] data, ref int offset)
    {
        var cursor = offset; int resume = -1; var labels = new List<string>();
        var seen = new HashSet<int>(); int unpacked = 0;
        for (int i = 0; i < 64; i++)
        {
            if (cursor >= data.Length || !seen.Add(cursor)) throw new InvalidDataException("DNS compression loop.");
            byte length = data[cursor++];
            // After a pointer, the caller resumes just past the first pointer's two bytes, not
            // past the terminator that was reached through it.
            if (length == 0) { offset = resume >= 0 ? resume : cursor; return string.Join('.', labels); }
            if ((length & 0xc0) == 0xc0)
            {
                if (cursor >= data.Length) throw new InvalidDataException();
                int target = ((length & 0x3f) << 8) | data[cursor++]; if (resume < 0) resume = cursor; cursor = target;
                continue;
            }
            // Label lengths above 63 are rejected, and the decoded name, including its length
            // bytes, is capped at 255.
            if (length > 63 || cursor + length > data.Length || (unpacked += length + 1) > 255) throw new InvalidDataException();
            labels.Add(System.Text.Encoding.UTF8.GetString(data, cursor, length)); cursor += length;
        }
        throw new InvalidDataException("DNS name too deep.");
    }
    internal static byte[] Query(string service)
    {
        using var ms = new MemoryStream();
        ms.Write([0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0]);
        foreach (var label in service.Split('.')) { var b = System.Text.Encoding.ASCII.GetBytes(label); ms.WriteByte((byte)b.Length); ms.Write(b); }
        // Writes the root label, type 12 (PTR), then class IN with the top bit set, which asks
        // mDNS responders for a unicast reply.
        ms.Write([0, 0, 12, 0x80, 1]); return ms.ToArray();
    }
    internal static Record[] Parse(byte[] data)
    {
        var result = new List<Record>();
        try
        {
            // Only responses with the QR bit set and a size of 12 to 9000 bytes are decoded.
            if (data.Length < 12 || data.Length > 9000 || (data[2] & 0x80) == 0) return [];
            int p = 12;
            for (int q = U16(data, 4); q > 0; q--) { Name(data, ref p); p += 4; }
            // Answer, authority and additional sections are read as one list of at most 256
            // records.
            for (int n = U16(data, 6) + U16(data, 8) + U16(data, 10); n > 0 && result.Count < 256; n--)
            {
                // After the name come type, class and TTL, then RDLENGTH at +8 and RDATA at +10; p
                // is moved to the next record before the RDATA is examined.
                string name = Name(data, ref p), target = null; ushort type = U16(data, p); int length = U16(data, p + 8), port = 0, t = p + 10; p = t + length;
                if (p > data.Length) break;
                // SRV RDATA holds priority, weight and port before the target name, which is
                // decoded against the whole packet so that compression pointers resolve.
                if (type == 33 && length >= 7) { port = U16(data, t + 4); t += 6; target = Name(data, ref t); }
                else if (type == 12) target = Name(data, ref t);
                result.Add(new(name, type, data[(p - length)..p], target, port));
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException) { }
        return [.. result];
    }
    static Dictionary<string, string> Text(byte[] value)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); int p = 0;
        while (p < value.Length)
        {
            // Each TXT string is length-prefixed, and a prefix that runs past the data stops the
            // loop.
            int n = value[p++]; if (p + n > value.Length) break;
            var pair = System.Text.Encoding.UTF8.GetString(value, p, n); p += n;
            // Entries with no key or longer than 1024 characters are dropped, and TryAdd keeps the
            // first value for a key repeated within one record.
            int split = pair.IndexOf('='); if (split > 0 && pair.Length <= 1024) { result.TryAdd(pair[..split], pair[(split + 1)..]); }
        }
        return result;
    }
    internal static LanCandidate[] Candidates(IEnumerable<Record> source, string scope)
    {
        var records = source.Take(1024).ToArray(); var result = new List<LanCandidate>();
        foreach (var srv in records.Where(r => r.Type == 33 && r.Target is not null))
        {
            var instance = srv.Name.ToLowerInvariant();
            bool ipp = instance.EndsWith("._ipp._tcp.local") || instance.EndsWith("._ipps._tcp.local");
            if (!ipp && !instance.EndsWith("._printer._tcp.local") && !instance.EndsWith("._pdl-datastream._tcp.local")) continue;
            var texts = records.Where(r => r.Type == 16 && r.Name.Equals(srv.Name, StringComparison.OrdinalIgnoreCase))
                              .SelectMany(r => Text(r.Value)).GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
            // Takes the first A or AAAA record for the SRV target whose address is private and not
            // IPv6 link-local; an instance without such a record is skipped.
            var addr = records.FirstOrDefault(r => r.Name.Equals(srv.Target, StringComparison.OrdinalIgnoreCase) && ((r.Type == 1 && r.Value.Length == 4) || (r.Type == 28 && r.Value.Length == 16)) && new IPAddress(r.Value) is var a && LanAddress.Private(a) && !a.IsIPv6LinkLocal);
            if (addr is null) continue;
            var ip = new IPAddress(addr.Value);
            // The model prefers the TXT ty key and otherwise uses the instance label before the
            // first "._"; a blank ty value falls back the same way.
            var model = LanAddress.Clean(texts.GetValueOrDefault("ty", srv.Name[..srv.Name.IndexOf("._", StringComparison.Ordinal)]));
            if (string.IsNullOrWhiteSpace(model)) model = LanAddress.Clean(srv.Name[..srv.Name.IndexOf("._", StringComparison.Ordinal)]);
            // A TXT UUID gives a stable identity. Otherwise the scope and lowercase instance name
            // are hashed, so the same name in different scopes yields different identities.
            string identity = LanAddress.Uuid(texts.GetValueOrDefault("UUID")) ?? "dns:" + LanAddress.Key(scope + "|" + srv.Name.ToLowerInvariant());
            // Only _ipp and _ipps services get an IPP URI, built from the rp path (default
            // ipp/print), and _ipps selects the secure scheme.
            result.Add(new(identity, model, ipp ? "IPP · mDNS" : "mDNS", ip.ToString(),
                ipp ? LanAddress.Ipp(ip.ToString(), srv.Port, texts.GetValueOrDefault("rp", "ipp/print"), instance.EndsWith("._ipps._tcp.local")) : null, LanAddress.Clean(texts.GetValueOrDefault("product"))));
        }
        return LanDiscovery.Merge(result);
    }
}

/// <summary>Secure-by-default WS-Print discovery parser; DTDs, XML resolver and oversized responses are disabled.</summary>
internal static class LanWsd
{
    internal static byte[] Probe(string id) => System.Text.Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"><s:Header><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action><a:MessageID>urn:uuid:{id}</a:MessageID><a:ReplyTo><a:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address></a:ReplyTo><a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To></s:Header><s:Body><d:Probe><d:Types xmlns:p=\"http://schemas.microsoft.com/windows/2006/08/wdp/print\">p:PrintDeviceType</d:Types></d:Probe></s:Body></s:Envelope>");
    internal static LanCandidate[] Parse(byte[] value, IPAddress sender, string probeId)
    {
        // Oversized payloads and replies from non-private senders are ignored before any XML is
        // parsed.
        if (value.Length > 32768 || !LanAddress.Private(sender)) return [];
        try
        {
            using var stream = new MemoryStream(value);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 });
            var doc = XDocument.Load(reader);
            // WS-Discovery sends unicast replies to the Probe source. Requiring
            // the echoed MessageID removes spoofed, replayed and cross-scan XML
            // before it can influence the operator-visible candidate list.
            if (!doc.Descendants().Any(e => e.Name.LocalName == "RelatesTo" && e.Value.Trim() == "urn:uuid:" + probeId)) return [];
            var result = new List<LanCandidate>();
            foreach (var match in doc.Descendants().Where(e => e.Name.LocalName == "ProbeMatch").Take(32))
            {
                // The first Address under the match must be a UUID, and Types must name
                // PrintDeviceType.
                string? uuid = LanAddress.Uuid(match.Descendants().FirstOrDefault(e => e.Name.LocalName == "Address")?.Value);
                string types = match.Descendants().FirstOrDefault(e => e.Name.LocalName == "Types")?.Value ?? "";
                if (uuid is null || !types.Contains("PrintDeviceType", StringComparison.Ordinal)) continue;
                var xaddrs = match.Descendants().FirstOrDefault(e => e.Name.LocalName == "XAddrs")?.Value; if (xaddrs is null) continue;
                // At least one XAddrs entry must be an http or https URI with no user info whose
                // host is the sender's own IP, which ties the advertised endpoint to the device
                // that replied.
                if (!xaddrs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(e => Uri.TryCreate(e, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" && u.UserInfo.Length == 0 && IPAddress.TryParse(u.DnsSafeHost, out var ip) && ip.Equals(sender)))
                    continue;
                result.Add(new(uuid, "WSD " + sender, "WSD", sender.ToString(), null));
            }
            return result.ToArray();
        }
        catch (Exception ex) when (ex is XmlException or ArgumentException or InvalidOperationException) { return []; }
    }
}
