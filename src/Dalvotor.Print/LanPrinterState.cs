namespace Dalvotor.Print;
/// <summary>The LAN printers the user added or ignored, and the identities already announced.</summary>
internal sealed class LanPrinterState {
  internal const int Limit=64;
  public List<LanCandidate> Printers { get; set; }=new();
  public List<string> Ignored { get; set; }=new();
  public List<string> Seen { get; set; }=new();
  internal LanCandidate[] Observe(IEnumerable<LanCandidate> found) {
    var fresh=found.ToArray();
    // Saved printers take the rediscovered data, such as a new address, matched by identity.
    for(int i=0;i<Printers.Count;i++) if(fresh.FirstOrDefault(c=>c.Identity==Printers[i].Identity) is { } current) Printers[i]=current;
    // A printer is announced only if its key was never seen, is not ignored, and is not already
    // saved.
    var added=fresh.Where(c=>!Seen.Contains(LanAddress.Key(c.Identity))&&!Ignored.Contains(LanAddress.Key(c.Identity))&&!Printers.Any(p=>p.Identity==c.Identity)).ToArray();
    // Only the newest 256 keys are kept. A dropped key can be announced again.
    Seen.AddRange(added.Select(c=>LanAddress.Key(c.Identity))); if(Seen.Count>256) Seen.RemoveRange(0,Seen.Count-256);
    return added;
  }
  internal void Add(LanCandidate candidate) {
    // Re-adding replaces the entry first, so updating a printer still works when the list is full.
    Printers.RemoveAll(p=>p.Identity==candidate.Identity);
    if(Printers.Count>=Limit) throw new InvalidOperationException(LanText.Get("L019"));
    Printers.Add(candidate); Ignored.Remove(LanAddress.Key(candidate.Identity));
  }
  internal void Ignore(LanCandidate candidate) {
    // Removing a saved printer does not also ignore it.
    if(Printers.RemoveAll(p=>p.Identity==candidate.Identity)!=0) return;
    if(!Ignored.Contains(LanAddress.Key(candidate.Identity))) Ignored.Add(LanAddress.Key(candidate.Identity));
    // Past 256 entries, the oldest ignore is forgotten.
    if(Ignored.Count>256) Ignored.RemoveAt(0);
  }
  internal LanPrinterState Checked() {
    // Loaded state is accepted only with identities of 1–256 characters, private addresses and
    // valid IPP URIs.
    static bool Valid(LanCandidate p) { try { return p.Identity is { Length: >0 and <=256 } && IPAddress.TryParse(p.Address,out var ip) && LanAddress.Private(ip) && (p.IppUri is null || LanAddress.CheckedUri(p.IppUri) is not null); } catch(ArgumentException) { return false; } }
    if(Printers is null||Ignored is null||Seen is null||Printers.Count>Limit||Ignored.Count>256||Seen.Count>256||!Printers.All(p=>p is not null&&Valid(p))) throw new InvalidDataException(UiText.Get("S282"));
    return this;
  }
}
/// <summary>How a print queue reaches a network printer (for CUPS: its device URI).</summary>
internal sealed record LanQueueConnection(string Kind,string Address,string IppUri,string Driver,string Port) {
  internal static LanQueueConnection FromDevice(string device,string driver) =>
    !Uri.TryCreate(device,UriKind.Absolute,out var u)||u.Scheme is not ("ipp" or "ipps" or "socket")||u.DnsSafeHost.Length==0 ? null
    : new(u.Scheme,u.DnsSafeHost,u.Scheme=="socket" ? null : LanAddress.Ipp(u.DnsSafeHost,u.Port<0?631:u.Port,u.AbsolutePath,u.Scheme=="ipps"),driver,device);
}
/// <summary>The phone's local connection hint: the checked IPP URI plus the profile it belongs to. No secret is carried.</summary>
internal static class LanPrinterQr {
  internal static string Create(string uri,string name,string key,MediaSize size,string deviceId) {
    static string E(string v)=>Uri.EscapeDataString(v);
    // The key, media and device parameters are left out when null.
    return $"qri-print://lan?v=1&uri={E(LanAddress.CheckedUri(uri).AbsoluteUri)}&name={E(LanAddress.Clean(name))}"
      +(key is null?"":"&key="+E(key))+(size is null?"":"&media="+E(size.Id))+(deviceId is null?"":"&device="+E(deviceId));
  }
}
