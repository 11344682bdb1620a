using System.Buffers.Binary;
using Talrira.Print.Protocols;

namespace Dalvotor.Print;

internal static class LanIppProbe
{
    /// <summary>
    /// Shared by every query: redirects and proxies are off, and the 3-second timeout surfaces as a
    /// cancellation exception that Query catches and turns into null.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// The upper bound is exclusive, so ids run from 1 to 32767; Parse rejects any response that
    /// does not echo the same id.
    /// </summary>
    internal static int NextRequestId() => RandomNumberGenerator.GetInt32(1, 32768);

    internal static byte[] Request(Uri endpoint, int requestId) => IppRequestWriter.Request(endpoint, requestId);

    internal static LanIppIdentity? Parse(byte[] response, Uri endpoint, int requestId)
    {
        // Rejects the response unless it has at least the 8-byte header plus one tag byte, is at
        // most 65,536 bytes, has version 1.0 or 1.1, has a status code no higher than 255, and
        // echoes requestId.
        if (response.Length < 9 || response.Length > 65_536 || response[0] != 1 || response[1] > 1
            || BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2, 2)) > 255
            || BinaryPrimitives.ReadInt32BigEndian(response.AsSpan(4, 4)) != requestId) return null;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        int i = 8;
        string name = "";
        bool end = false;
        while (i < response.Length)
        {
            // Tags 0x00–0x0F are delimiters: 0x03 ends the attributes, and any other delimiter
            // starts a new group, so the carried-over name is cleared.
            byte tag = response[i++];
            if (tag == 0x03) { end = true; break; }
            if (tag <= 0x0F) { name = ""; continue; }
            if (i + 2 > response.Length) return null;
            int nameLength = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(i, 2));
            i += 2;
            // The bounds check also covers the 2-byte value length read next, so that read stays
            // inside the array.
            if (nameLength > 128 || i + nameLength + 2 > response.Length) return null;
            // A zero-length name marks an extra value of the previous attribute, so the earlier
            // name is kept.
            if (nameLength > 0) name = System.Text.Encoding.UTF8.GetString(response, i, nameLength);
            i += nameLength;
            int valueLength = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(i, 2));
            i += 2;
            if (valueLength > 4096 || i + valueLength > response.Length) return null;
            // Only tags 0x40–0x49 count as string values, and TryAdd keeps the first value, so
            // later values of the same attribute are ignored.
            if ((name == "printer-uuid" || name == "printer-make-and-model") && tag is >= 0x40 and <= 0x49)
                fields.TryAdd(name, System.Text.Encoding.UTF8.GetString(response, i, valueLength));
            i += valueLength;
        }
        // If the data runs out before the 0x03 tag, the message is treated as truncated.
        if (!end) return null;
        // A make-and-model that is blank after cleaning and trimming becomes null.
        string? makeModel = fields.TryGetValue("printer-make-and-model", out var value) ? LanAddress.Clean(value, 120).Trim() : null;
        return new(endpoint.AbsoluteUri, LanAddress.Uuid(fields.GetValueOrDefault("printer-uuid")), string.IsNullOrWhiteSpace(makeModel) ? null : makeModel);
    }

    internal static async Task<LanIppIdentity?> Query(string uri, CancellationToken token)
    {
        Uri endpoint = LanAddress.CheckedUri(uri);
        int id = NextRequestId();
        // ipps maps to https and every other scheme to http, and the port is copied explicitly so
        // it survives the scheme change.
        var builder = new UriBuilder(endpoint) { Scheme = endpoint.Scheme == "ipps" ? "https" : "http", Port = endpoint.Port };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, builder.Uri)
            { Content = new ByteArrayContent(Request(endpoint, id)) };
            request.Content.Headers.ContentType = new("application/ipp");
            using HttpResponseMessage answer = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!answer.IsSuccessStatusCode || answer.Content.Headers.ContentType?.MediaType != "application/ipp"
                || answer.Content.Headers.ContentLength > 65_536) return null;
            await using Stream input = await answer.Content.ReadAsStreamAsync(token);
            using MemoryStream output = new();
            byte[] buffer = new byte[4096];
            int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0)
            {
                // ContentLength may be absent, so the 65,536-byte cap, which matches Parse's
                // limit, is enforced again while streaming.
                if (output.Length + count > 65_536) return null;
                output.Write(buffer, 0, count);
            }
            return Parse(output.ToArray(), endpoint, id);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException) { return null; }
    }

    internal static async Task<LanSharedProfile[]> Profiles(IEnumerable<PrinterInfo> shared, CancellationToken token)
    {
        // Keeps at most 16 non-virtual printers that have a local address, putting the default
        // printer first.
        PrinterInfo[] printers = [.. shared.Where(p => p.LocalConnection?.Address != null && !p.IsVirtual)
            .OrderByDescending(p => p.IsDefault).Take(16)];
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 8-second budget covers all probes, and cancelling the caller's token also cancels
        // it.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using SemaphoreSlim slots = new(2);
        async Task<LanIppIdentity?> Bounded(string uri)
        {
            try
            {
                await slots.WaitAsync(deadline.Token);
                try { return deadline.IsCancellationRequested ? null : await Query(uri, deadline.Token); }
                finally { slots.Release(); }
            }
            catch (OperationCanceledException) { return null; }
        }
        // ToDictionary starts one task per distinct URI, so printers that share a URI also share
        // one probe.
        var probes = printers.Select(p => p.LocalConnection.IppUri).Where(uri => uri != null).Distinct(StringComparer.Ordinal)
            .ToDictionary(a => a, Bounded, StringComparer.Ordinal);
        await Task.WhenAll(probes.Values);
        return [.. printers.Select(p =>
        {
            string address = p.LocalConnection.Address!;
            // All probes have finished after WhenAll, so Result does not block; a probe that
            // failed or timed out yields null.
            LanIppIdentity? identity = p.LocalConnection.IppUri is { } uri ? probes[uri].Result : null;
            MediaSize? media = p.Capabilities?.MediaSizes.FirstOrDefault(m => m.Id == p.Capabilities.Defaults.MediaId);
            return new LanSharedProfile(p.Key, LanAddress.Clean(p.Name, 120), address, identity?.Uri,
                identity?.PrinterUuid, identity?.MakeModel, media);
        })];
    }
}
