/*
 * Carries an ASCII payload over a WebSocket relay: SendSynthetic sends it and only connects to
 * loopback, while Receive collects it. Both first check the ticket against the job with Validate.
 * They then connect with a bearer header, using a handler that follows no redirects and uses no
 * proxy. Each side waits up to 35 seconds for a ready control message, then allows 125 seconds for
 * the data. Data moves as binary messages of at most 64 KiB, followed by an end text message and a
 * normal close.
 */
using System.Net.WebSockets;
using System.Text;
namespace Dalvotor.Print;
sealed record PrivateRelayTicket(string RelayUrl, string Ticket, string JobId, string PrivateAttemptId, DateTimeOffset ExpiresAt, DateTimeOffset LeaseExpiresAt, string? Transport = null);
static class PrivateRelay
{
    internal static async Task SendSynthetic(PrivateRelayTicket ticket, PrivateJob job, string encrypted, CancellationToken token)
    {
        var uri = Validate(ticket, job, true, DateTimeOffset.UtcNow);
        // The payload must be 1 to 30,000,000 ASCII characters, the same total cap that Receive
        // enforces.
        if (!uri.IsLoopback || encrypted.Length is < 1 or > 30_000_000 || encrypted.Any(static c => c > 127)) throw PrivateProtocol.Invalid();
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer "+ticket.Ticket);
        using var handler = new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false};
        using var invoker = new HttpMessageInvoker(handler);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(35));
        await socket.ConnectAsync(uri,invoker,deadline.Token);
        var buffer = new byte[65_536]; var receive = await socket.ReceiveAsync(buffer.AsMemory(),deadline.Token);
        if (!(await ReadControl(socket,buffer,receive,deadline.Token)).AsSpan().SequenceEqual("{\"type\":\"ready\"}"u8)) throw PrivateProtocol.Invalid();
        // CancelAfter restarts the timer, so the data phase gets 125 seconds from this point
        // rather than from the connect.
        deadline.CancelAfter(TimeSpan.FromSeconds(125));
        // Each chunk is sent as one complete binary message, because ASCII gives one byte per
        // character. For example, 100,000 characters go out as 65,536 and then 34,464.
        for (var offset=0;offset<encrypted.Length;offset+=buffer.Length)
        {
            var n=Math.Min(buffer.Length,encrypted.Length-offset); Encoding.ASCII.GetBytes(encrypted.AsSpan(offset,n),buffer);
            await socket.SendAsync(buffer.AsMemory(0,n),WebSocketMessageType.Binary,true,deadline.Token);
        }
        await socket.SendAsync("{\"type\":\"end\"}"u8.ToArray().AsMemory(),WebSocketMessageType.Text,true,deadline.Token);
        var close = await socket.ReceiveAsync(buffer.AsMemory(),deadline.Token);
        // After the end message, the peer is expected to close with NormalClosure; any other reply
        // counts as a failure.
        if (close.MessageType!=WebSocketMessageType.Close || socket.CloseStatus!=WebSocketCloseStatus.NormalClosure) throw new IOException(UiText.Get("S275"));
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,"complete",deadline.Token);
    }
    internal static Uri Validate(PrivateRelayTicket ticket, PrivateJob job, bool isolated, DateTimeOffset now) { if(ticket.Transport is not null || ticket.JobId!=job.Id || ticket.PrivateAttemptId!=job.PrivateAttemptId || String.IsNullOrWhiteSpace(ticket.Ticket) || ticket.Ticket.Length>4096 || ticket.Ticket.Any(static c=>c<33 || c>126) || ticket.ExpiresAt<=now || ticket.ExpiresAt>now.AddSeconds(100) || ticket.ExpiresAt>ticket.LeaseExpiresAt || ticket.LeaseExpiresAt!=job.LeaseExpiresAt || ticket.LeaseExpiresAt>now.AddMinutes(6) || !Uri.TryCreate(ticket.RelayUrl,UriKind.Absolute,out var u) || u.UserInfo.Length!=0 || u.Query.Length!=0 || u.Fragment.Length!=0 || u.AbsolutePath!="/v1/relay" || (!(u.Scheme=="wss" && u.IdnHost=="relay.vendor.example" && u.Port==443) && (!isolated || u.Scheme!="ws" || u.Host!="127.0.0.1"))) throw PrivateProtocol.Invalid(); return u; }
    internal static async Task<string> Receive(PrivateRelayTicket ticket, PrivateJob job, bool isolated, CancellationToken token)
    {
        var uri=Validate(ticket,job,isolated,DateTimeOffset.UtcNow);
        using var socket=new ClientWebSocket();socket.Options.SetRequestHeader("Authorization","Bearer "+ticket.Ticket);
        using var handler=new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false};
        using var invoker=new HttpMessageInvoker(handler);
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(35));
        await socket.ConnectAsync(uri,invoker,deadline.Token);
        var buffer=new byte[65_536];
        var first=await socket.ReceiveAsync(buffer.AsMemory(),deadline.Token);
        if(!(await ReadControl(socket,buffer,first,deadline.Token)).AsSpan().SequenceEqual("{\"type\":\"ready\"}"u8))throw PrivateProtocol.Invalid();
        deadline.CancelAfter(TimeSpan.FromSeconds(125));
        // messageBytes counts the bytes of the binary message in progress and is reset at each
        // message end.
        using var encrypted=new MemoryStream();var messageBytes=0;for(;;)
        {
            var result=await socket.ReceiveAsync(buffer.AsMemory(),deadline.Token);
            // The end message is accepted only between binary messages and after at least one byte
            // of data. FinishReceive is passed the caller's token, not the expired-prone deadline.
            if(result.MessageType==WebSocketMessageType.Text){if(messageBytes!=0||!(await ReadControl(socket,buffer,result,deadline.Token)).AsSpan().SequenceEqual("{\"type\":\"end\"}"u8)||encrypted.Length==0)throw PrivateProtocol.Invalid();await FinishReceive(socket,buffer,token);return Encoding.ASCII.GetString(encrypted.GetBuffer(),0,checked((int)encrypted.Length));}
            // Limits are 65,536 bytes per binary message and 30,000,000 in total.
            if(result.MessageType!=WebSocketMessageType.Binary||result.Count==0)throw new IOException(UiText.Get("S275"));messageBytes+=result.Count;if(messageBytes>65_536||encrypted.Length+result.Count>30_000_000)throw PrivateProtocol.Invalid();
            for(var i=0;i<result.Count;i++)if(buffer[i]>127)throw PrivateProtocol.Invalid();encrypted.Write(buffer,0,result.Count);if(result.EndOfMessage)messageBytes=0;
        }
    }
    /// <summary>
    /// Waits at most 2 seconds for the peer's close and answers it, ignoring close errors.
    /// Cancellation by the caller still throws afterwards.
    /// </summary>
    private static async Task FinishReceive(ClientWebSocket socket,byte[] buffer,CancellationToken token){using var close=CancellationTokenSource.CreateLinkedTokenSource(token);close.CancelAfter(TimeSpan.FromSeconds(2));try{var finalResult=await socket.ReceiveAsync(buffer.AsMemory(),close.Token);if(finalResult.MessageType==WebSocketMessageType.Close)await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,"complete",close.Token);}catch(Exception e) when(e is WebSocketException or OperationCanceledException or IOException){}token.ThrowIfCancellationRequested();}
    /// <summary>
    /// The first fragment is already in buffer when this is called. All fragments must be text and
    /// total at most 64 bytes.
    /// </summary>
    private static async Task<byte[]> ReadControl(ClientWebSocket socket,byte[] buffer,ValueWebSocketReceiveResult first,CancellationToken token){using var control=new MemoryStream(64);var result=first;while(true){if(result.MessageType!=WebSocketMessageType.Text||control.Length+result.Count>64)throw PrivateProtocol.Invalid();control.Write(buffer,0,result.Count);if(result.EndOfMessage)return control.ToArray();result=await socket.ReceiveAsync(buffer.AsMemory(),token);}}
}
