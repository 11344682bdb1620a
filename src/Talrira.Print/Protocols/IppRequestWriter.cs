using System.Buffers.Binary;
namespace Talrira.Print.Protocols;
/// <summary>IPP/1.1 Get-Printer-Attributes request (RFC 8011) asking only for what LanIppProbe.Parse reads.</summary>
internal static class IppRequestWriter
{
    internal static byte[] Request(Uri endpoint, int requestId)
    {
        using var ms = new MemoryStream();
        // Bytes 0–1 are IPP version 1.1.
        var head = new byte[8]; head[0] = 1; head[1] = 1;
        // Operation 0x000B is Get-Printer-Attributes. The request id is echoed in the response.
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(2), 0x000B); BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), requestId);
        // 0x01 opens the operation-attributes group.
        ms.Write(head); ms.WriteByte(0x01);
        void Attribute(byte tag, string name, string value)
        {
            byte[] n = System.Text.Encoding.UTF8.GetBytes(name), v = System.Text.Encoding.UTF8.GetBytes(value), length = new byte[2];
            // Name and value lengths are 16-bit big-endian; the ushort cast truncates anything
            // over 65535.
            ms.WriteByte(tag); BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)n.Length); ms.Write(length); ms.Write(n);
            BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)v.Length); ms.Write(length); ms.Write(v);
        }
        // RFC 8011 requires charset, then natural-language, to come first in the operation group.
        Attribute(0x47, "attributes-charset", "utf-8"); Attribute(0x48, "attributes-natural-language", "en");
        Attribute(0x45, "printer-uri", endpoint.AbsoluteUri);
        // An empty name marks an additional value of the preceding requested-attributes (a
        // 1setOf).
        Attribute(0x44, "requested-attributes", "printer-uuid"); Attribute(0x44, "", "printer-make-and-model");
        // 0x03 is end-of-attributes; no document data follows.
        ms.WriteByte(0x03); return ms.ToArray();
    }
}
