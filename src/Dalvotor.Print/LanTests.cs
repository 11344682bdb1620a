using System.Text;

namespace Dalvotor.Print;

// LAN printers: the saved/ignored list's rules and the answer to a phone's LAN-hint request. Test-only keys and TEST-NET/private addresses; nothing is contacted.
static class LanTests
{
    internal static void Run(Action<bool, string> assert)
    {
        void Reject<T>(Action action, string name) where T : Exception { var rejected = false; try { action(); } catch (T) { rejected = true; } assert(rejected, name); }
        // Printer a has an IPP URI and printer b has none.
        LanCandidate a = new("urn:uuid:6f1c2b9e-0d5a-4c47-9a1e-0a0b0c0d0e0f", "Office", "IPP · mDNS", "192.168.50.7", "ipp://192.168.50.7:631/ipp/print"), b = new("dns:b", "Hall", "mDNS", "192.168.50.8", null);
        var state = new LanPrinterState();
        // The second Observe finds both keys already seen.
        assert(state.Observe([a, b]).Length == 2 && state.Observe([a, b]).Length == 0, "lan_observe_announces_each_printer_once");
        state.Add(a); state.Ignore(b);
        assert(state.Printers.Single() == a && state.Ignored.Single() == LanAddress.Key(b.Identity), "lan_add_keeps_and_ignore_hides");
        state.Observe([a with { Address = "192.168.50.9", IppUri = "ipp://192.168.50.9:631/ipp/print" }]);
        assert(state.Printers.Single().Address == "192.168.50.9", "lan_saved_printer_follows_its_new_address");
        state.Ignore(state.Printers[0]); state.Add(b);
        // Ignoring a saved printer only removes it. Adding printer b clears its ignore entry.
        assert(state.Printers.Single() == b && state.Ignored.Count == 0, "lan_remove_saved_does_not_ignore_and_add_unignores");
        for (int i = 0; state.Printers.Count < LanPrinterState.Limit; i++) state.Add(b with { Identity = "dns:" + i });
        Reject<InvalidOperationException>(() => state.Add(a), "lan_full_list_refuses_another_printer");
        Reject<InvalidDataException>(() => new LanPrinterState { Printers = [b with { Address = "203.0.113.5" }] }.Checked(), "lan_stored_public_address_rejected");
        Reject<InvalidDataException>(() => new LanPrinterState { Printers = [a with { IppUri = "http://192.168.50.7/" }] }.Checked(), "lan_stored_non_ipp_uri_rejected");

        // DNS names are encoded as length-prefixed labels ending in a zero byte.
        static byte[] Name(string name) => [.. name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.UTF8.GetBytes(l))), 0];
        // The class is 0x8001, meaning cache-flush plus IN, and the TTL is 120 s.
        static byte[] Answer(string name, ushort type, byte[] data) => [.. Name(name), 0, (byte)type, 0x80, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length, .. data];
        const string instance = "Hall Printer._ipp._tcp.local";
        // The header is a response with the authoritative flag set and four answer records: PTR,
        // SRV, TXT and A.
        byte[] mdns = [0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0, .. Answer("_ipp._tcp.local", 12, Name(instance)), .. Answer(instance, 33, [0, 0, 0, 0, 2, 119, .. Name("hall.local")]),
            .. Answer(instance, 16, [12, .. "rp=ipp/print"u8, 11, .. "ty=Hall 500"u8]), .. Answer("hall.local", 1, [192, 168, 50, 20])];
        var found = LanDns.Candidates(LanDns.Parse(mdns), "eth0");
        assert(found.Length == 1 && found[0].IppUri == "ipp://192.168.50.20:631/ipp/print" && found[0].Name == "Hall 500" && found[0].Address == "192.168.50.20", "lan_dnssd_answer_gives_ipp_candidate");
        // An AAAA record for fe80::1 comes first. The IPv4 address must still be chosen.
        found = LanDns.Candidates([new LanDns.Record("hall.local", 28, [0xfe, 0x80, .. new byte[13], 1]), .. LanDns.Parse(mdns)], "eth0");
        assert(found.Length == 1 && found[0].Address == "192.168.50.20", "lan_link_local_ipv6_listed_first_keeps_ipv4_address");
        // The name pointer 0xc0 0x0c points to offset 12, which is itself, so parsing must stop.
        assert(LanDns.Parse([0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0xc0, 12, 0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 192, 168, 50, 21]).Length == 0, "lan_dns_compression_loop_gives_nothing");

        using var rsa = RSA.Create(3072);
        using var phone = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var kid = PrivateProtocol.Thumbprint(PrivateProtocol.PublicJwk(rsa)); var phoneJwk = PrivateProtocol.PublicJwk(phone); var phoneKid = PrivateProtocol.Thumbprint(phoneJwk);
        string device = new('2', 32), installation = new('4', 32), id = Guid.NewGuid().ToString("D"), nonce = PrivateProtocol.B64(RandomNumberGenerator.GetBytes(32));
        var responseKey = RandomNumberGenerator.GetBytes(32); long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new { purpose = LanHintsCrypto.Purpose, request_id = id, device_id = device, installation_id = installation, sender_kid = phoneKid, recipient_kid = kid, nonce, response_key = PrivateProtocol.B64(responseKey), expires_at = now + 60 };
        var item = new LanHintItem(id, installation, PrivateProtocol.Encrypt(Encoding.ASCII.GetBytes(PrivateProtocol.Sign(claims, phone, "qri-lan-hint-request+jwt")), rsa, kid, "qri-lan-hint-request+jwe"));
        // The socket printer has no IPP URI, so no probe is sent. The USB printer has no local
        // connection and is left out.
        PrinterInfo[] shared = [new("office", "Office", true, false, true, LocalConnection: LanQueueConnection.FromDevice("socket://192.168.50.7:9100", "Generic PCL")), new("usb", "USB", false, false, true)];
        var profiles = LanIppProbe.Profiles(shared, CancellationToken.None).GetAwaiter().GetResult();
        JsonElement Sender(string k) => k == phoneKid ? phoneJwk : throw PrivateProtocol.Invalid();
        var parts = Agent.AnswerLanHint(item, device, rsa, kid, Sender, profiles, now).Split('.');
        var jwt = new byte[PrivateProtocol.Un64(parts[1], 32768).Length];
        // The phone side opens the reply with its response key. The associated data ties it to the
        // request, device and installation.
        using (var gcm = new AesGcm(responseKey, 16)) gcm.Decrypt(PrivateProtocol.Un64(parts[0], 12), PrivateProtocol.Un64(parts[1], 32768), PrivateProtocol.Un64(parts[2], 16), jwt, Encoding.ASCII.GetBytes($"qri-lan-hint-v1\n{id}\n{device}\n{installation}"));
        var answer = JsonDocument.Parse(Jose.JWT.Decode(Encoding.ASCII.GetString(jwt), rsa, Jose.JwsAlgorithm.RS256)).RootElement;
        var listed = answer.GetProperty("profiles");
        assert(answer.GetProperty("nonce").GetString() == nonce && answer.GetProperty("request_id").GetString() == id && listed.GetArrayLength() == 1
            && listed[0].GetProperty("printer_key").GetString() == "office" && listed[0].GetProperty("address").GetString() == "192.168.50.7", "lan_hint_answer_opens_on_phone_and_lists_shared_printers");
        Reject<InvalidDataException>(() => Agent.AnswerLanHint(item with { InstallationId = new('5', 32) }, device, rsa, kid, Sender, profiles, now), "lan_hint_other_installation_rejected");
        // now + 61 is one second after expires_at.
        Reject<InvalidDataException>(() => Agent.AnswerLanHint(item, device, rsa, kid, Sender, profiles, now + 61), "lan_hint_expired_request_rejected");
        // This key is not the one pinned for the phone's kid.
        Reject<InvalidDataException>(() => Agent.AnswerLanHint(item, device, rsa, kid, _ => PrivateProtocol.PublicJwk(ECDsa.Create(ECCurve.NamedCurves.nistP256)), profiles, now), "lan_hint_unpinned_phone_rejected");
    }
}
