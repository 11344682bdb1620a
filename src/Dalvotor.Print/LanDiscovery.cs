using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace Dalvotor.Print;
internal static class LanDiscovery {
  internal static LanCandidate[] Merge(IEnumerable<LanCandidate> input) => input.Take(256).GroupBy(c => c.Identity, StringComparer.Ordinal).Select(g => g.OrderByDescending(c => c.IppUri?.StartsWith("ipps:")==true).ThenByDescending(c => c.IppUri!=null).First()).Take(64).ToArray();
  internal static async Task<LanScanResult> Scan(CancellationToken cancellation) {
    var interfaces=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.SupportsMulticast&&n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).SelectMany(n=>n.GetIPProperties().UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork&&LanAddress.Private(a.Address)).Select(a=>(n.Id,a.Address))).Take(4).ToArray();
    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(TimeSpan.FromSeconds(8));
    var results=await Task.WhenAll(interfaces.Select(n=>ScanInterface(n.Id,n.Address,deadline.Token)));
    return new(Merge(results.SelectMany(r=>r.Candidates)),interfaces.Length>0,results.Any(r=>r.Partial));
  }
  private static async Task<LanScanResult> ScanInterface(string scope,IPAddress address,CancellationToken token) { var records=new List<LanDns.Record>();var wsd=new List<LanCandidate>();var partial=false;try{using var udp=new UdpClient(new IPEndPoint(address,0));udp.Client.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,1);var message=Guid.NewGuid();var messageId=message.ToString("D");foreach(var name in new[]{"_ipp._tcp.local","_ipps._tcp.local","_printer._tcp.local","_pdl-datastream._tcp.local"})await udp.SendAsync(LanDns.Query(name),new(IPAddress.Parse("224.0.0.251"),5353),token);await udp.SendAsync(LanWsd.Probe(messageId),new(IPAddress.Parse("239.255.255.250"),3702),token);var bytes=0;while(!token.IsCancellationRequested&&records.Count<1024&&wsd.Count<64&&bytes<1048576){var result=await udp.ReceiveAsync(token);bytes+=result.Buffer.Length;if(!LanAddress.Private(result.RemoteEndPoint.Address))continue;if(result.RemoteEndPoint.Port==5353)records.AddRange(LanDns.Parse(result.Buffer));else if(result.RemoteEndPoint.Port==3702||result.Buffer.FirstOrDefault()==60)wsd.AddRange(LanWsd.Parse(result.Buffer,result.RemoteEndPoint.Address,messageId));}}catch(OperationCanceledException){}catch(Exception e)when(e is SocketException or NetworkInformationException){partial=true;}return new(Merge(LanDns.Candidates(records,scope).Concat(wsd)),true,partial); }
}
